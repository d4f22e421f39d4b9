// Stand-in for the maker's TubeUtilities assembly: nqHardwareHelperLib.GetSizeForDevID, a monitor's physical size in mm read from its EDID in the registry.
using System;
using Microsoft.Win32;

namespace TubeUtilities
{
    public static class nqHardwareHelperLib
    {
        /// <summary>
        /// Reads the EDID of the monitor with the given device ID (HKLM\SYSTEM\CurrentControlSet\Enum\DISPLAY\&lt;id&gt;\...\Device Parameters\EDID)
        /// and gives its image size in mm from the first detailed timing descriptor. Returns false (sizes 0) if none is found.
        /// </summary>
        public static bool GetSizeForDevID(string aDeviceID, out int aWidthMM, out int aHeightMM)
        {
            aWidthMM = 0;
            aHeightMM = 0;
            try
            {
                using (RegistryKey display = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\DISPLAY\" + aDeviceID))
                {
                    if (display == null)
                    {
                        return false;
                    }
                    foreach (string instance in display.GetSubKeyNames())
                    {
                        using (RegistryKey parameters = display.OpenSubKey(instance + @"\Device Parameters"))
                        {
                            byte[] edid = parameters?.GetValue("EDID") as byte[];
                            if (edid != null && edid.Length >= 69)
                            {
                                aWidthMM = ((edid[68] & 0xF0) << 4) | edid[66];
                                aHeightMM = ((edid[68] & 0x0F) << 8) | edid[67];
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
}
