/*
 * Enumerations for measure units, licensing running modes, user responses and activation types,
 * plus the one-value enums StatoCoda and CanvasCreatorBorderMode.
 */
namespace GarvaNex
{
    public enum MeasureUnit { Centimeters, Inches, Millimeters }

    public enum StatoCoda { Libera }

    public enum CanvasCreatorBorderMode { Photo }

    public enum SoftwareLicensingRunningMode { None, Try, TryBuy, NonActivatedButRequested, ActivatedLicense, PreviousActivatedLicense }

    public enum UserActionResponse { None, Try, Buy, ActivateLicense }

    public enum UserActivationType { None, SerialNumber, NoSerialNumber }
}
