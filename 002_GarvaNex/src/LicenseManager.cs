/*
 * Runs product licensing and keeps the result in the shared RunningMode field for the rest of the
 * program. WelcomeScreen is the entry point. It first moves any stored serial into licensed.txt,
 * then looks for the USB key through FingerPrintGenerator. If the key and a serial are present, it
 * accepts an earlier activation recorded in the encrypted licensed.dat, or else asks the licensing
 * server and rewrites licensed.dat. While the product is not fully activated, a welcome dialog
 * offers activation, trial or purchase. The activation and purchase choices call SerialActivation
 * or RequestSerialActivation and then call WelcomeScreen again, so the whole check repeats. Failed
 * activations are appended to a dated exceptions file and mailed to support through
 * SendFailedActivationMail.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Net;
using System.Security.Cryptography;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Management;
using System.Windows.Forms;
using System.Collections.Specialized;
using System.IO;

namespace GarvaNex
{
    /// <summary>
    /// Static state only: every member works on the single RunningMode field and on files under
    /// CodaManager.ripDir, so callers share one license state per process.
    /// </summary>
    public static class LicenseManager
    {
        /// <summary>
        /// Print restrictions for unlicensed use: watermark on, limit 1, and a 30 by 30 maximum, in
        /// whatever units the print code applies.
        /// </summary>
        public class PrintLimits
        {
            public bool UseWatermark { get; set; } = true;
            public int LimitNumber { get; set; } = 1;
            public double max_height { get; set; } = 30;
            public double max_width { get; set; } = 30;
        }
        /// <summary>
        /// One WebClient is shared by SerialActivation and WelcomeScreen. Both call UploadValues
        /// synchronously, so the calling window waits until the server answers or the request
        /// throws.
        /// </summary>
        private static WebClient client = new WebClient();

        /// <summary>
        /// Encodes the UTF-8 bytes of the text, so "a|b" (bytes 61 7C 62) becomes "YXxi". A null
        /// argument throws from GetBytes.
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }
        /// <summary>
        /// Returns an empty string when the mail is sent, and otherwise the exception text. Callers
        /// test for "" to pick their log line, so no exception escapes from here.
        /// </summary>
        public static string SendFailedActivationMail(string snumber, string pcidentifier, string dongleid = "", string licensePostionPath = "")
        {
            string result = "";
            try
            {
                SmtpClient SmtpServer = new SmtpClient();
                SmtpServer.Host = "smtp.mailhost.example";
                SmtpServer.UseDefaultCredentials = false;
                SmtpServer.EnableSsl = false;
                SmtpServer.Port = 25;
                SmtpServer.Credentials = new NetworkCredential("support@mailhost.example", "SMTP_PASSWORD_PLACEHOLDER");
                // Joins the four values with '|' before encoding, so empty optional arguments
                // still leave their separators in place: serial "S" and PC "P" give the encoding
                // of "S|P||".
                string diagnosisData = Base64Encode(snumber + "|" + pcidentifier + "|" + dongleid + "|" + licensePostionPath);
                var mail = new System.Net.Mail.MailMessage();
                mail.Subject = "[" + App.programName + "] LicenseManager: Failed activation ";
                // The body is HTML with the raw values inserted. The encoded diagnosis string
                // appears as visible text and in both links.
                mail.Body = "Questo è un messaggio per informarvi che il prodotto:" +
                "<br>" +
                "<h2>" + App.programName + "</h2>" +
                "è: Attivazione prodotto online fallita." +
                "<br>Comunichi i seguenti dati: <br><br>" +
                "Numero seriale inserito:<b>" + snumber + "</b><br>" +
                "Identificatore PC:<b>" + pcidentifier + "</b><br><br>" +
                "Dongle ID:<b>" + dongleid + "</b><br>" +
                "License type:<b>" + licensePostionPath + "</b><hr>" +
                "Diagnosis Data : <b><a href='http://crm.licensing.example/lic.diag.php?q=" + diagnosisData + "'>" + diagnosisData + "</a></b><br><br>Magnet Link: <b><a href='licmgrdc://" + diagnosisData + "'>Click to open in License Manager Diagnosis Center</a></b><hr>" +
                "This is an automated email from LicenseManager.<br>" +
                "Thank you for attention.<br>" +
                "Bramelia/Solrevex Systems<br>" +
                "Numero telefonico del tecnico: 000-0000000";
                mail.IsBodyHtml = true;
                mail.From = new MailAddress("support@mailhost.example");
                mail.To.Add(new MailAddress("technician@mailhost.example"));
                SmtpServer.Send(mail);
            }
            catch (Exception exc1)
            {
                // The inner exception message is appended in parentheses after two spaces, giving
                // "outer  (inner)".
                result = exc1.Message.ToString();
                if (exc1.InnerException != null) result = result + "  (" + exc1.InnerException.Message + ")";
            }
            return result;
        }

        /// <summary>
        /// Starts as None and is set only by WelcomeScreen and RequestSerialActivation.
        /// IsFullyActivated and NotFullyActivated read it.
        /// </summary>
        public static SoftwareLicensingRunningMode RunningMode = SoftwareLicensingRunningMode.None;


        /// <summary>
        /// Only ActivatedLicense and PreviousActivatedLicense count. Try, TryBuy,
        /// NonActivatedButRequested and None do not.
        /// </summary>
        public static bool IsFullyActivated()
        {
            return RunningMode == SoftwareLicensingRunningMode.ActivatedLicense || RunningMode == SoftwareLicensingRunningMode.PreviousActivatedLicense;
        }
        /// <summary>
        /// Exact negation of IsFullyActivated, used by WelcomeScreen to decide whether to show the
        /// welcome dialog.
        /// </summary>
        public static bool NotFullyActivated()
        {
            return !(RunningMode == SoftwareLicensingRunningMode.PreviousActivatedLicense || RunningMode == SoftwareLicensingRunningMode.ActivatedLicense);
        }
        /// <summary>
        /// Does not change RunningMode. It saves the serial and sends the activation request, and
        /// the caller's next WelcomeScreen pass then verifies the serial and writes licensed.dat.
        /// </summary>
        public static void SerialActivation(string serial)
        {
            try
            {
                // The serial is written before any check, overwriting licensed.txt without a
                // trailing newline, so a failed activation still leaves it for the next pass.
                System.IO.StreamWriter ListOfFilesToCopy = new System.IO.StreamWriter(CodaManager.ripDir + "\\licensed.txt");
                ListOfFilesToCopy.Write(serial);
                ListOfFilesToCopy.Close();

                // An empty Value(true) means no USB key was found. In that case the user is only
                // asked to insert the key and nothing is sent.
                if (FingerPrintGenerator.Value(true) != "")
                {
                    // Value(false) is sent as the machine's processor identifier, and Value(true)
                    // as the key value.
                    string processorId = FingerPrintGenerator.Value(false);

                    NameValueCollection nvc = new NameValueCollection();
                    nvc.Add("sku", "wemsub01");
                    nvc.Add("snumber", serial);
                    nvc.Add("smachine", FingerPrintGenerator.Value(true));
                    nvc.Add("smachinepc", processorId);
                    // This request carries activate=1. The verification request in WelcomeScreen
                    // sends the same fields without it.
                    var byt = client.UploadValues("http://licensing.garvanex.example/lic.new.php?activate=1", nvc);
                    string content2 = System.Text.Encoding.ASCII.GetString(byt);
                    nvc = null;

                    string[] lines = content2.Split('|');
                    // Success is decided by the first '|'-separated field alone, compared
                    // case-insensitively: "+OK|x" passes and "-ERR|x" does not.
                    if (lines.Length > 0 && lines[0].ToLower().Contains("+ok"))
                    {
                        System.Windows.MessageBox.Show(TranslationService.CurrentTranslator.GetString("Attivazione del prodotto riuscita! Buon lavoro."), "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.OK);
                    }
                    else
                    {
                        try
                        {
                            // Appends to a per-day file named with yyyy-MM-dd. The empty catch
                            // below discards any error from logging or mailing.
                            StreamWriter swriter = new System.IO.StreamWriter(App.programDir + "\\Exceptions - " + DateTime.Now.ToString("yyyy-MM-dd") + ".txt", true);
                            swriter.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss") + "] LicenseManager - ");
                            swriter.WriteLine("    Unable to activate license:");
                            swriter.WriteLine("        --> " + content2);
                            // The arguments are the serial, the processor value, the key value,
                            // and the path of licensed.dat given as the license path.
                            string error = SendFailedActivationMail(serial, FingerPrintGenerator.Value(false), FingerPrintGenerator.Value(true), CodaManager.ripDir + "\\licensed.dat");
                            if (error == "")
                            {
                                swriter.WriteLine("    --> Email sent to support.");
                            }
                            else
                            {
                                swriter.WriteLine("    --> Email not sent to support. " + error);
                            }
                            swriter.Close();
                        }
                        catch { }
                    }
                }
                else
                {
                    System.Windows.MessageBox.Show(TranslationService.CurrentTranslator.GetString("Inserire la chiavetta USB fornita con il software."), "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.OK);

                }
            }
            catch (Exception exc1)
            {
                // Handles any exception from the file write or the upload, for example a network
                // failure. It writes the message and inner message, then mails support the same
                // way as a server rejection.
                try
                {
                    StreamWriter swriter = new System.IO.StreamWriter(App.programDir + "\\Exceptions - " + DateTime.Now.ToString("yyyy-MM-dd") + ".txt", true);
                    swriter.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss") + "] LicenseManager - ");
                    swriter.WriteLine("    " + exc1.Message.ToString());
                    if (exc1.InnerException != null) swriter.WriteLine("        --> " + exc1.InnerException.Message.ToString());
                    string error = SendFailedActivationMail(serial, FingerPrintGenerator.Value(false), FingerPrintGenerator.Value(true), CodaManager.ripDir + "\\licensed.dat");
                    if (error == "")
                    {
                        swriter.WriteLine("    --> Email sent to support.");
                    }
                    else
                    {
                        swriter.WriteLine("    --> Email not sent to support. " + error);
                    }
                    swriter.Close();
                }
                catch { }
            }


        }

        /// <summary>
        /// Only records the request by setting NonActivatedButRequested. That mode still counts as
        /// not activated, so the next WelcomeScreen pass shows the dialog again.
        /// </summary>
        public static void RequestSerialActivation(string email, string surname, string nome, string telephone)
        {
            RunningMode = SoftwareLicensingRunningMode.NonActivatedButRequested;
        }

        /// <summary>
        /// w must be a MainWindow, because the banner lines cast it with 'as'. Any other window
        /// type gives a null reference when the banner is updated.
        /// </summary>
        public static void WelcomeScreen(Window w)
        {
            // A license.lcx under the common application data folder is copied to licensed.txt
            // only when licensed.txt is missing, so an existing serial is never replaced.
            if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Bramelia\\LicenseManager\\ZalroRio2\\license.lcx"))
            {
                string licenceFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Bramelia\\LicenseManager\\ZalroRio2\\license.lcx";
                if (!File.Exists(CodaManager.ripDir + "\\licensed.txt"))
                {
                    File.Copy(licenceFilePath, CodaManager.ripDir + "\\licensed.txt");
                }
            }

            // Without a key and without a serial, the mode becomes None and the dialog follows.
            // With a serial but no key, the user is told to insert the key and the method returns
            // early, leaving RunningMode and the banner unchanged.
            if (FingerPrintGenerator.Value(true) == "")
            {
                if (!File.Exists(CodaManager.ripDir + "\\licensed.txt"))
                {
                    RunningMode = SoftwareLicensingRunningMode.None;

                }
                else
                {
                    System.Windows.MessageBox.Show(TranslationService.CurrentTranslator.GetString("Inserire la chiavetta USB fornita con il software."), "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.OK);
                    return;
                }

            }
            else
            {
                // A key value alone is not enough. At least one USB path must also have been
                // found, or the mode falls to None.
                if (FingerPrintGenerator.usbpaths.Count > 0)
                {
                    if (File.Exists(CodaManager.ripDir + "\\licensed.txt"))
                    {
                        try
                        {
                            System.IO.StreamReader rr = new System.IO.StreamReader(CodaManager.ripDir + "\\licensed.txt");
                            // Read as-is with no trimming, so any whitespace in the file becomes
                            // part of the serial compared and sent below.
                            string serialNuber = rr.ReadToEnd();
                            rr.Close();


                            string processorId = FingerPrintGenerator.Value(false);
                            bool isVerified = false;


                            // Local check: licensed.dat must pass filecrypt.IsEncrypted and be
                            // decrypted into a stream. The stream is rewound before reading so the
                            // text is read from its first byte.
                            if (File.Exists(CodaManager.ripDir + "\\licensed.dat"))
                            {
                                if (filecrypt.IsEncrypted(CodaManager.ripDir + "\\licensed.dat"))
                                {
                                    var stream = filecrypt.DecryptFile(CodaManager.ripDir + "\\licensed.dat");
                                    stream.Seek(0, System.IO.SeekOrigin.Begin);
                                    var reader = new System.IO.StreamReader(stream);

                                    string enc = reader.ReadToEnd();
                                    try
                                    {
                                        reader.Close();
                                        reader.Dispose();
                                        stream.Close();
                                        stream.Dispose();
                                    }
                                    catch { }
                                    // A prefix match, because the stored record also carries a
                                    // timestamp and salt. Serial "ABC" and processor "P1" match a
                                    // record beginning "ABC|P1".
                                    if (enc.StartsWith(serialNuber + "|" + processorId))
                                    {
                                        isVerified = true;
                                    }
                                }
                            }

                            // Without a matching local record, the serial is checked online. A
                            // success here writes the record that the next start will accept
                            // offline.
                            if (!isVerified)
                            {
                                NameValueCollection nvc = new NameValueCollection();
                                nvc.Add("sku", "wemsub01");
                                nvc.Add("snumber", serialNuber);
                                nvc.Add("smachine", FingerPrintGenerator.Value(true));
                                nvc.Add("smachinepc", processorId);
                                var byt = client.UploadValues("http://licensing.garvanex.example/lic.new.php", nvc);
                                string content2 = System.Text.Encoding.ASCII.GetString(byt);
                                nvc = null;

                                string[] lines = content2.Split('|');
                                if (lines.Length > 0 && lines[0].ToLower().Contains("+ok"))
                                {
                                    // The plain record goes to a .tmp file first and is encrypted
                                    // into licensed.dat. The .tmp file is then deleted, so only
                                    // the encrypted copy stays.
                                    StreamWriter sw = new System.IO.StreamWriter(CodaManager.ripDir + "\\licensed.dat.tmp", false);
                                    // The record format is serial|processor|yyyyMMddHHmmss|fixed
                                    // salt text. The prefix check above depends on the first two
                                    // fields.
                                    sw.Write(serialNuber + "|" + processorId + "|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|LongSaltForFillFileGarvaNexSalt");
                                    sw.Close();

                                    filecrypt.EncryptFile(CodaManager.ripDir + "\\licensed.dat.tmp", CodaManager.ripDir + "\\licensed.dat");
                                    System.IO.File.Delete(CodaManager.ripDir + "\\licensed.dat.tmp");

                                    // Set before the dialog shows, so the mode is already
                                    // ActivatedLicense while the user reads the message.
                                    RunningMode = SoftwareLicensingRunningMode.ActivatedLicense;
                                    (w as MainWindow).bannerText.Visibility = Visibility.Hidden;
                                    System.Windows.MessageBox.Show(TranslationService.CurrentTranslator.GetString("Licenza attivata con successo. Buon lavoro!"), "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.OK);

                                }
                                else
                                {
                                    // A server rejection leaves the product unactivated, with no
                                    // message, and the welcome dialog follows.
                                    RunningMode = SoftwareLicensingRunningMode.None;

                                }
                            }
                            else
                            {
                                // A matching local record activates without contacting the server.
                                RunningMode = SoftwareLicensingRunningMode.PreviousActivatedLicense;
                                (w as MainWindow).bannerText.Visibility = Visibility.Hidden;
                            }
                        }
                        catch (Exception exc1)
                        {
                            // Any failure while reading, decrypting or calling the server is
                            // swallowed and treated as not activated.
                            RunningMode = SoftwareLicensingRunningMode.None;
                        }
                    }
                    else
                    {
                        RunningMode = SoftwareLicensingRunningMode.None;
                    }
                }
                else
                {
                    RunningMode = SoftwareLicensingRunningMode.None;
                }
            }

            // Each choice that calls WelcomeScreen again nests one more call. The flow ends only
            // when a pass ends activated, the user picks Try, or the dialog is closed without
            // confirming.
            if (NotFullyActivated())
            {
                var fw = new WelcomeLicense();
                fw.Owner = w;
                // ShowDialog returns a nullable bool. Anything other than true skips the switch,
                // and RunningMode stays as the checks above left it.
                if (fw.ShowDialog() == true)
                {
                    switch (fw.Response)
                    {
                        case UserActionResponse.ActivateLicense:
                            var licensewin = new LicenseActivator();
                            licensewin.Owner = w;
                            string serialNuber = "";
                            // Pre-fills the activator with the saved serial, or with an empty box
                            // when licensed.txt is missing.
                            if (File.Exists(CodaManager.ripDir + "\\licensed.txt"))
                            {
                                System.IO.StreamReader r = new System.IO.StreamReader(CodaManager.ripDir + "\\licensed.txt");
                                serialNuber = r.ReadToEnd();
                                r.Close();

                            }
                            licensewin.serialNumber.Text = serialNuber;
                            if (licensewin.ShowDialog() == true)
                            {
                                switch (licensewin.Response)
                                {
                                    case UserActivationType.SerialNumber:
                                        // The serial is trimmed before it is saved, and the
                                        // recursive call then verifies it against the server.
                                        SerialActivation(licensewin.serialNumber.Text.Trim());
                                        licensewin = null;
                                        WelcomeScreen(w);
                                        break;
                                    case UserActivationType.NoSerialNumber:
                                        RequestSerialActivation(licensewin.emailAddress.Text.Trim(), licensewin.surName.Text.Trim(), licensewin.Nome.Text.Trim(), licensewin.telephone.Text.Trim());
                                        licensewin = null;
                                        WelcomeScreen(w);
                                        break;
                                }
                            }
                            else
                            {
                                // Closing the activator without confirming returns the user to the
                                // welcome dialog.
                                WelcomeScreen(w);
                            }
                            break;
                        case UserActionResponse.Try:
                            // The limits come from GetPrintLimiter, so the trial gets the
                            // PrintLimits defaults.
                            var constraints = GetPrintLimiter();
                            System.Windows.MessageBox.Show(TranslationService.CurrentTranslator.GetString("Hai scelto di provare il software. Le stampe usciranno con il logo."), "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.OK);
                            RunningMode = SoftwareLicensingRunningMode.Try;
                            break;
                        case UserActionResponse.Buy:
                            // Opens App.Website through the shell in the default handler. TryBuy
                            // is not an activated mode, so the recursive call shows the welcome
                            // dialog again.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(App.Website) { UseShellExecute = true });
                            RunningMode = SoftwareLicensingRunningMode.TryBuy;
                            WelcomeScreen(w);
                            break;
                    }
                }

                {
                    (w as MainWindow).bannerText.Visibility = Visibility.Visible;
                    (w as MainWindow).bannerText.Text = (w as MainWindow).translator.GetString("Questa è una copia di valutazione");
                    (w as MainWindow).bannerText.Foreground = Brushes.Red;
                    (w as MainWindow).bannerText.FontFamily = new FontFamily("Arial");
                    (w as MainWindow).bannerText.FontWeight = FontWeights.Bold;
                    (w as MainWindow).bannerText.FontSize = 12;
                }
            }
            else
            {
                // The check above already failed, so this branch runs only when activated, and it
                // hides the evaluation banner.
                if (IsFullyActivated())
                {
                    (w as MainWindow).bannerText.Visibility = Visibility.Hidden;
                }
            }
        }


        /// <summary>
        /// Always returns a new PrintLimits with its defaults: watermark on, limit 1, and 30 by 30.
        /// </summary>
        internal static PrintLimits GetPrintLimiter()
        {
            PrintLimits pl = new PrintLimits();
            try
            {
            }
            catch (Exception Exc1)
            {
            }
            return pl;
        }

        /// <summary>
        /// Returns the raw, untrimmed content of licensed.txt, or an empty string when the file
        /// does not exist.
        /// </summary>
        internal static String GetSerialNumber()
        {
            string serialNumber = "";
            if (File.Exists(CodaManager.ripDir + "\\licensed.txt"))
            {
                System.IO.StreamReader r = new System.IO.StreamReader(CodaManager.ripDir + "\\licensed.txt");
                serialNumber = r.ReadToEnd();
                r.Close();

            }
            return serialNumber;
        }


    }
}
