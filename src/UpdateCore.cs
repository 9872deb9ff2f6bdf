using System;
using System.Diagnostics;
using System.IO;

namespace EZmic
{
    public static class UpdateCore
    {
        /// <summary>Version du fichier (ressource de version de l'executable), null s'il est
        /// absent ou n'en porte pas.</summary>
        public static Version InstalledVersion(string exePath)
        {
            try
            {
                if (!File.Exists(exePath))
                    return null;
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(exePath);
                if (string.IsNullOrEmpty(info.FileVersion))
                    return null;
                return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
