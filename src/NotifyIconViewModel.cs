using System;
using Microsoft.Win32;

namespace EZmic
{
    public static class NotifyIconViewModel
    {
        /// <summary>Vrai si le service Apple Mobile Device (iTunes ou Apple Devices) n'est pas
        /// installe sur ce PC : lu une fois, dans la cle de son service Windows.</summary>
        public static readonly bool AppleMobileDeviceMissing = !AppleServiceInstalled();

        private static bool AppleServiceInstalled()
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Apple Mobile Device Service"))
                {
                    return k != null;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
