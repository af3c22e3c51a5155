/*
 * Queries the running system: Windows version checks through the Win32 GetVersionEx call, the
 * system DPI through a non-public SystemParameters property, and the display adapter description
 * through WMI. Each version helper passes a fixed major and minor number to OsVersion. OsVersion
 * and getVideoCard swallow exceptions and fall back to false or an empty string.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows;

namespace MelraRen.Helpers
{
    public class Hardware
    {
        /// <summary>
        /// Mirrors the native OSVERSIONINFOEX layout field by field for marshaling. The field order
        /// and sizes, including the 128-character string and the byte-sized product type, decide
        /// which values the native call fills in.
        /// </summary>
        public struct OsVersionInfoEx
        {
            public int dwOSVersionInfoSize;
            public uint dwMajorVersion;
            public uint dwMinorVersion;
            public uint dwBuildNumber;
            public uint dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        /// <summary>
        /// With no CharSet given, the string marshals as ANSI.
        /// </summary>
        [DllImport("kernel32")]
        static extern bool GetVersionEx(ref OsVersionInfoEx osVersionInfoEx);

        /// <summary>
        /// Product type reported by workstation editions, as opposed to servers or domain
        /// controllers.
        /// </summary>
        private const int VER_NT_WORKSTATION = 1;

        private static bool OsVersion(int major, int minor, bool server)
        {
            bool result = false;

            OsVersionInfoEx osVersionInfo = new OsVersionInfoEx();
            // The native call requires the size field to hold the struct's marshaled size before
            // it is made.
            osVersionInfo.dwOSVersionInfoSize = Marshal.SizeOf(osVersionInfo);

            try
            {
                if (!GetVersionEx(ref osVersionInfo))
                {
                }

                // With server false, the product type must also be workstation. With server true,
                // any product type matches, so major and minor alone decide.
                if (!server)
                {
                    if (osVersionInfo.dwMajorVersion == major &&
                        osVersionInfo.dwMinorVersion == minor &&
                        osVersionInfo.wProductType == VER_NT_WORKSTATION)
                        result = true;
                }
                else
                {
                    if (osVersionInfo.dwMajorVersion == major &&
                        osVersionInfo.dwMinorVersion == minor)
                        result = true;
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Every helper passes server false, so a server edition reporting the same numbers returns
        /// false.
        /// </summary>
        public static bool IsWindows8() { return OsVersion(6, 2, false); }
        public static bool IsWindows7() { return OsVersion(6, 1, false); }
        public static bool IsWindowsVista() { return OsVersion(6, 0, false); }
        public static bool IsWindowsXP64() { return OsVersion(5, 2, false); }
        public static bool IsWindowsXP() { return OsVersion(5, 1, false); }

        public static string getVisualDPI()
        {
            // Reads the non-public static Dpi property by reflection. This method has no catch, so
            // any failure in the lookup or the cast reaches the caller.
            PropertyInfo pInfo = typeof(SystemParameters).GetProperty("Dpi", BindingFlags.NonPublic | BindingFlags.Static);
            return ((int)pInfo.GetValue(null, null)).ToString();
        }

        public static string getVideoCard()
        {
            String result = String.Empty;

            try
            {
                ManagementObjectSearcher videos = new ManagementObjectSearcher("SELECT * FROM Win32_DisplayConfiguration");
                ManagementObjectCollection videoCollection = videos.Get();

                // Every configuration and property is visited, and each Description overwrites the
                // last, so the last one found wins. A null Description value throws, and the catch
                // then returns whatever was found before.
                foreach (ManagementObject video in videoCollection)
                {
                    foreach (PropertyData pd in video.Properties)
                    {
                        if (pd.Name == "Description")
                        {
                            result = pd.Value.ToString();
                        } // end if
                    } // end foreach PropertyData
                } // end foreach ManagementObject
            }
            catch (Exception)
            {
            }
            return result;
        }
    }
}
