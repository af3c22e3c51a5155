/*
 * Runs the application as a single instance per program name and serves settings read from
 * Settings.ini in the working directory. Each settings property rereads the file on every get and
 * scans all lines, so the last matching key wins. When the file is missing, unreadable or lacks
 * the key, most properties fall back to a built-in or previously read value. OnStartup takes a
 * named mutex and, if another instance already holds it, brings that instance forward instead.
 * Otherwise it installs an exception logger, sets the Italian culture and loads the logo, and the
 * mutex is later released by Restart or by Dispose, which OnExit calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace GarvaNex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, IDisposable
    {
        /// <summary>
        /// Held from OnStartup until Restart or Dispose; it is null before startup and in a second
        /// instance, which closes its handle at once.
        /// </summary>
        private static System.Threading.Mutex _mutex = null;
        /// <summary>
        /// Set before the settings read in programDir, so the program= lookup and folder creation
        /// run at most once per process, even if the read fails.
        /// </summary>
        static bool _programLoaded = false;
        /// <summary>
        /// Holds this default until programDir reads a program= line, then that value lowercased;
        /// it names the data folder, the mutex and the window title searched for by
        /// ActivateOtherWindow.
        /// </summary>
        static string _programName = "ZalroRio Sublimation RIP 2.1";
        static string _website = "http://sublimation.example/it/";
        static string _videotutorial = "https://www.facebook.com/examplerip/videos/";
        static string _logo = "";
        static string _programMode = "default";
        /// <summary>
        /// Stays null unless OnStartup finds the file named by Logo.
        /// </summary>
        public static BitmapSource LogoImage;

        #region Public Static Properties
        public static String programName
        {
            get
            {
                return _programName;
            }
        }

        public static System.Windows.Media.ImageSource iconSource
        {
            get
            {
                System.Windows.Media.ImageSource iconSource = null;

                // Settings.ini is read without an existence check, so a missing file throws inside
                // the try and the getter returns null; it also returns null when no icon= line
                // exists.
                try
                {
                    IEnumerable<String> lines = File.ReadLines(@"Settings.ini");
                    foreach (String line in lines)
                    {
                        if (line.Trim() != "")
                        {
                            if (line.ToLower().StartsWith("icon="))
                            {
                                // The value is lowercased along with the key, and Replace removes
                                // every icon= in the line, not only the prefix.
                                string fileicon = line.ToLower().Replace("icon=", "").Trim();
                                if (File.Exists(fileicon))
                                {
                                    // A relative path is taken from the working directory, as
                                    // File.Exists takes it.
                                    iconSource = new BitmapImage(new Uri(Path.GetFullPath(fileicon)));
                                }
                                else
                                {
                                    // Falls back to the embedded icon resource when the configured
                                    // file does not exist.
                                    iconSource = (System.Windows.Media.ImageSource)GarvaNex.Properties.Resources.ResourceManager.GetObject("zalrorio-pro-icon.ico");
                                }
                            }
                        }
                    }
                }
                catch { }

                return iconSource;
            }
        }

        public static String Website
        {
            get
            {
                if (File.Exists(@"Settings.ini"))
                {
                    try
                    {
                        IEnumerable<String> lines = File.ReadLines(@"Settings.ini");
                        foreach (String line in lines)
                        {
                            if (line.Trim() != "")
                            {
                                if (line.Trim().ToLower().StartsWith("website="))
                                {
                                    // Writes into the static field, so a value once read is still
                                    // returned by later gets that find no file or key.
                                    _website = line.Trim().Substring(8);
                                }
                            }
                        }
                    }
                    catch (Exception ex) { }
                }
                return _website;
            }
        }

        public static String Logo
        {
            get
            {
                if (File.Exists(@"Settings.ini"))
                {
                    try
                    {
                        IEnumerable<String> lines = File.ReadLines(@"Settings.ini");
                        foreach (String line in lines)
                        {
                            if (line.Trim() != "")
                            {
                                // Unlike Website, the key test is on the untrimmed line, so
                                // leading spaces hide it; the stored path is lowercased.
                                if (line.ToLower().StartsWith("logo="))
                                {
                                    _logo = line.ToLower().Replace("logo=", "").Trim();
                                }
                            }
                        }
                    }
                    catch (Exception ex) { }
                }
                return _logo;
            }
        }

        public static String AccentColorHex
        {
            get
            {
                // Recreated on each get, so the default returns whenever the file lacks the key.
                string ColoreTexthex = "#FF7B1B";

                if (File.Exists(@"Settings.ini"))
                {
                    try
                    {
                        IEnumerable<String> lines = File.ReadLines(@"Settings.ini");
                        foreach (String line in lines)
                        {
                            if (line.Trim() != "")
                            {
                                if (line.ToLower().StartsWith("accentcolorhex="))
                                {
                                    // accentcolorhex= is fifteen characters, so
                                    // "AccentColorHex=#00AACC" yields "#00AACC"; the value keeps
                                    // its case.
                                    ColoreTexthex = line.Trim().Substring(15);
                                }
                            }
                        }
                    }
                    catch (Exception ex) { }
                }

                return ColoreTexthex;
            }
        }

        public static String Videotutorial
        {
            get
            {
                if (File.Exists(@"Settings.ini"))
                {
                    try
                    {
                        IEnumerable<String> lines = File.ReadLines(@"Settings.ini");
                        foreach (String line in lines)
                        {
                            if (line.Trim() != "")
                            {
                                if (line.ToLower().StartsWith("videotutorial="))
                                {
                                    // videotutorial= is fourteen characters; the value keeps its
                                    // case, unlike Logo and programMode.
                                    _videotutorial = line.Trim().Substring(14);
                                }
                            }
                        }
                    }
                    catch (Exception ex) { }
                }
                return _videotutorial;
            }
        }

        public static String programMode
        {
            get
            {
                if (File.Exists(@"Settings.ini"))
                {
                    try
                    {
                        IEnumerable<String> lines = File.ReadLines(@"Settings.ini");
                        foreach (String line in lines)
                        {
                            if (line.Trim() != "")
                            {
                                if (line.ToLower().StartsWith("programmode="))
                                {
                                    // Lowercased here, and FeatureIsPresent lowercases both sides
                                    // again before comparing.
                                    _programMode = line.ToLower().Replace("programmode=", "").Trim();
                                }
                            }
                        }
                    }
                    catch (Exception ex) { }
                }
                return _programMode;
            }
        }

        public static bool FeatureIsPresent(string mode)
        {
            // Rereads Settings.ini on every call.
            _programMode = programMode;

            // The third test alone decides the result, so any substring match counts: with a mode
            // of "pro|print", both "print" and "pr" return true, and an empty mode always returns
            // true.
            return (_programMode ?? "").ToLower().Contains("|" + mode.ToLower()) ||
                   (_programMode ?? "").ToLower().Contains(mode.ToLower() + "|") ||
                   (_programMode ?? "").ToLower().Contains(mode.ToLower());
        }

        public static String programDir
        {
            get
            {
                if (!_programLoaded)
                {
                    _programLoaded = true;
                    if (File.Exists(@"Settings.ini"))
                    {
                        try
                        {
                            IEnumerable<String> lines = File.ReadLines(@"Settings.ini");
                            foreach (String line in lines)
                            {
                                if (line.Trim() != "")
                                {
                                    if (line.ToLower().StartsWith("program="))
                                    {
                                        // Later reads of programName return this lowercased value
                                        // rather than the default.
                                        _programName = line.ToLower().Replace("program=", "").Trim();
                                    }
                                }
                            }
                        }
                        catch (Exception ex) { }
                    }

                    // Creates the per-program folder under the user's local application data; a
                    // failure here is outside the try and is not caught.
                    if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\" + _programName))
                        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\" + _programName);
                }

                // The result always ends with a backslash, for example LocalApplicationData\zalrorio
                // sublimation rip 2.1\ once a "program=" line has been read.
                return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\" + _programName + @"\";
            }
        }
        #endregion

        #region Private static stuff
        private void Dispose(bool disposing)
        {
            // ReleaseMutex throws unless the calling thread owns the mutex, so this depends on
            // being reached from the thread that ran OnStartup, as OnExit is.
            if (disposing && _mutex != null)
            {
                _mutex.ReleaseMutex();
                _mutex.Close();
                _mutex = null;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion




        // Restart del programma
        public static void Restart()
        {
            // Released before the new process starts so that its OnStartup gets createdNew true
            // instead of exiting as a second instance; nulling the field keeps OnExit's Dispose
            // from releasing again.
            if (_mutex != null)
            {
                _mutex.ReleaseMutex();
                _mutex.Close();
                _mutex = null;
            }
            // Starts the same executable with no arguments.
            System.Diagnostics.Process.Start(Environment.ProcessPath);
            Application.Current.Shutdown();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Mutex
            string mutexName = "GarvaNex3_" + _programName;
            bool createdNew;
            // With initiallyOwned true, a false createdNew means another process already holds the
            // mutex and this handle owns nothing, so it is closed without a release.
            _mutex = new System.Threading.Mutex(true, mutexName, out createdNew);
            if (!createdNew)
            {
                _mutex.Close();
                _mutex = null;
                // Returns before base.OnStartup, so the second instance sets up no exception
                // handler, culture or logo.
                ActivateOtherWindow();
                Application.Current.Shutdown();
                return;
            }

            // Exception handler
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // Registered only in the first instance; the handler logs the exception but does not
            // keep the process alive.
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            // set default culture to italian
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("it-IT");
            // Only the startup thread's cultures are set; threads created later keep the default.
            System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo("it-IT");

            // Logo rereads Settings.ini on each of its two uses here; an empty or missing path
            // skips loading.
            if (File.Exists(Logo))
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes the whole file during EndInit, so the file is not kept open;
                // Freeze then lets the bitmap be read from any thread.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(Logo, UriKind.RelativeOrAbsolute);
                bmp.EndInit();

                if (bmp.CanFreeze)
                    bmp.Freeze();

                LogoImage = bmp;
            }

            base.OnStartup(e);
        }

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;
            // Any failure while writing is swallowed so the handler itself never throws.
            try
            {
                // Going through programDir may trigger its one-time settings read and folder
                // creation; entries from the same day append to one file.
                StreamWriter sw = new StreamWriter(programDir + @"\" + "Exceptions - " + DateTime.Now.ToString("yyyy-MM-dd") + ".txt", true);
                sw.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss") + "] GarvaNex");
                sw.WriteLine("    " + ex.Message);
                if (ex.InnerException != null)
                    sw.WriteLine("        --> " + ex.InnerException.Message);
                sw.WriteLine("[ STACK:    \n" + ex.StackTrace.ToString() + "\n]  ");
                sw.Close();
            }
            catch { }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Releases the single-instance mutex on a normal exit.
            Dispose();
            base.OnExit(e);
        }

        private static void ActivateOtherWindow()
        {
            // This matches only a top-level window titled exactly programName, the main window's
            // title. If none is found, nothing happens.
            var other = FindWindow(null, programName);
            if (other != System.IntPtr.Zero)
            {
                // Brings the first instance forward, then restores it if it is minimized.
                SetForegroundWindow(other);
                if (IsIconic(other))
                    OpenIcon(other);
            }
        }

        #region Restart Methods
        /// <summary>
        /// With CharSet.Unicode this binds to FindWindowW; passing null as the class matches
        /// windows of any class.
        /// </summary>
        [DllImport("user32", EntryPoint = "FindWindow", CharSet = CharSet.Unicode)]
        private static extern System.IntPtr FindWindow(string cls, string win);

        [DllImport("user32")]
        private static extern System.IntPtr SetForegroundWindow(System.IntPtr hWnd);

        [DllImport("user32")]
        private static extern bool IsIconic(System.IntPtr hWnd);

        [DllImport("user32")]
        private static extern bool OpenIcon(System.IntPtr hWnd);
        #endregion
    }
}
