using System.Windows.Controls;

namespace GarvaNex
{
    /// <summary>
    /// The montage table. heightLimit is the height of one sheet page in cm; 0 means one page of
    /// the whole height.
    /// </summary>
    public class RulerCanvas : Canvas
    {
        public double heightLimit;
    }
}
