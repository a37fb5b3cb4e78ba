using System.Configuration;

namespace MuLauncher
{
    /// <summary>Launcher settings, read from the appSettings of MuLauncher.exe.config.</summary>
    internal sealed class LauncherConfig
    {
        public string UpdateUrl;
        public string FileListName;
        public string PatchZipName;
        public int ZipPatchMinFiles;
        public string CrashUploadUrl;
        public string CrashUploadKey;
        public string GameExePath;

        /// <summary>
        /// Missing keys stay null. A missing or non-numeric ZipPatchMinFiles becomes 0.
        /// </summary>
        public static LauncherConfig Load()
        {
            var s = ConfigurationManager.AppSettings;
            int.TryParse(s["ZipPatchMinFiles"], out int zipMin);
            return new LauncherConfig
            {
                UpdateUrl = s["UpdateUrl"],
                FileListName = s["FileListName"],
                PatchZipName = s["PatchZipName"],
                ZipPatchMinFiles = zipMin,
                CrashUploadUrl = s["CrashUploadUrl"],
                CrashUploadKey = s["CrashUploadKey"],
                GameExePath = s["GameExePath"],
            };
        }
    }
}
