using System;
using System.Collections.Generic;
using System.Management;

namespace GarvaNex
{
    /// <summary>
    /// Identifiers for the licence check, read with WMI: the USB key that came with the program and
    /// this PC's processor. Where WMI is not there, the values are "" and usbpaths is empty.
    /// </summary>
    public static class FingerPrintGenerator
    {
        /// <summary>
        /// The root folders of the USB drives found by the last Value(true).
        /// </summary>
        public static List<string> usbpaths = new List<string>();

        /// <summary>
        /// usb: the serial number of the first USB drive ("" when none is plugged in); otherwise
        /// the processor id.
        /// </summary>
        public static string Value(bool usb)
        {
            try
            {
                return usb ? UsbKey() : Query("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");
            }
            catch (Exception)
            {
                return "";
            }
        }

        static string Query(string wql, string property)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wql))
            {
                foreach (ManagementObject o in searcher.Get())
                    return (o[property] ?? "").ToString().Trim();
            }
            return "";
        }

        static string UsbKey()
        {
            usbpaths.Clear();
            string id = "";
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive WHERE InterfaceType='USB'"))
            {
                foreach (ManagementObject drive in searcher.Get())
                {
                    if (id == "") id = (drive["SerialNumber"] ?? "").ToString().Trim();
                    foreach (ManagementObject partition in drive.GetRelated("Win32_DiskPartition"))
                        foreach (ManagementObject disk in partition.GetRelated("Win32_LogicalDisk"))
                            usbpaths.Add(disk["Name"] + "\\");
                }
            }
            return id;
        }
    }
}
