/*
 * Finds the installed SmartWare executable under the Program Files folders, reads its file
 * version, and compares it with the version held in a local XML file. getInstalledVersionInfo
 * probes two candidate paths through the shell and file-attribute APIs and caches the result in
 * the static Version property, which all instances share; once set it is returned without probing,
 * while a failed lookup leaves it null and is retried on the next call. compareSmartWareVersions
 * runs the installed lookup, then getVersionToInstall, and returns -1 when either comes back
 * empty. Errors inside either lookup are logged and treated as absent.
 */
namespace WD_SmartWare_Upgrader.Utilities
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Runtime.InteropServices;
    using System.Xml;

    class GetSmartWareVersion 
    {
        /// <summary>
        /// Returns nonzero on success and writes the folder path into the supplied StringBuilder.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern int SHGetSpecialFolderPath(IntPtr hwndOwner, 
            StringBuilder lpszPath, int nFolder, int fCreate);

        /// <summary>
        /// The native result is a DWORD; declared as int, its failure value 0xFFFFFFFF reads as -1,
        /// the value INVALID_FILE_ATTRIBUTES holds.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int GetFileAttributes(string lpFileName); 

        public static FileVersionInfo Version { 
            get;
            private set;
        }

        public const int CSIDL_PROGRAM_FILESX86 = 0x2A;
        public const int CSIDL_PROGRAM_FILES = 0x26;
        public const int INVALID_FILE_ATTRIBUTES = -1;

        private const string vcdVersionFile = @"VCDVersion.xml";
        private const string versionNodeName = @"version";

        private const string SmartWareDataPath = @"Contoso Storage\DALMEVIA SmartWare\Front Parlor";
        private const string SmartWareExecutableName = @"WDSmartWare.exe";

        /// <summary>
        /// Get SmartWare version to install
        /// </summary>
        /// <returns>SmartWare version to install: 1.2.1.5</returns>
        public string getVersionToInstall()
        {
            String retVersion = String.Empty;
            try
            {
                XmlDocument doc = new XmlDocument();
                // With a null resolver, external references such as a DTD are not fetched during
                // loading.
                doc.XmlResolver = null;
                // A relative name, so it resolves against the process's current directory.
                doc.Load(vcdVersionFile);
                XmlNode versionNode;
                XmlNode rootElement = doc.DocumentElement;
                versionNode = rootElement.SelectSingleNode(versionNodeName);
                // If the root has no version child, versionNode is null. The exception is logged
                // and an empty string is returned.
                retVersion = versionNode.InnerText;
                doc.Save(vcdVersionFile);
            }
            catch (Exception e)
            {
                ApplicationLog.Instance.LogEvent(e);
            }
            return retVersion;
        }


        /// <summary>
        /// Compare the SmartWare installed version with the SmartWare version to install
        /// </summary>
        /// <returns>-1: SmartWare was not installed, the SmartWare version to install was not found,
        ///              or upgrading SmartWare version
        ///           0: It is the same SmartWare version
        ///           1: Downgrading SmartWare version
        /// </returns>
        public int compareSmartWareVersions()
        {
            FileVersionInfo sw = getInstalledVersionInfo();
            string versionToInstall = getVersionToInstall();
            if (String.IsNullOrEmpty(versionToInstall) || (null == sw))
                return -1;
            // The numeric parts, not the FileVersion string: that may be null (no version resource)
            // or comma-separated. Without a version resource the parts are 0.0.0.0.
            Version swVersion = new Version(sw.FileMajorPart, sw.FileMinorPart, sw.FileBuildPart, sw.FilePrivatePart);
            // Throws for text that is not a valid version; nothing in this method catches it, so
            // it reaches the caller.
            Version newSwVersion = new Version(versionToInstall);
            if (!areSameMajorMinorBuild(swVersion, newSwVersion))
                return swVersion.CompareTo(newSwVersion);
            else
            return 0;
        }

        /// <summary>
        /// A two-part target such as 1.2 has Build -1, so it never matches an installed build here.
        /// </summary>
        private bool areSameMajorMinorBuild(Version installedVersion, Version versionToInstall)
        {
            bool retVal = false;
            if (installedVersion.Major == versionToInstall.Major
                && installedVersion.Minor == versionToInstall.Minor
                && installedVersion.Build == versionToInstall.Build)
            {
                retVal = true;
            }
            return retVal;
        }

        /// <summary>
        /// Get installed SmartWare FileVersionInfo
        /// </summary>
        /// <returns>SmartWare installed FileVersionInfo</returns>
        public FileVersionInfo getInstalledVersionInfo()
        {

            if (Version == null)
            {
                try
                {
                    StringBuilder path = new StringBuilder(300);
            		// The x86 Program Files folder is tried first; if that call fails, the next
            		// one fills the buffer with the plain Program Files folder.
            		if (SHGetSpecialFolderPath(IntPtr.Zero, path, CSIDL_PROGRAM_FILESX86, 0) == 0)
            		{
                		SHGetSpecialFolderPath(IntPtr.Zero, path, CSIDL_PROGRAM_FILES, 0);
    				}
    				// Separators are appended only when missing, so the parts join with exactly
    				// one.
    				if (!path.ToString().EndsWith(Path.DirectorySeparatorChar.ToString())) path.Append(Path.DirectorySeparatorChar);
                    path.Append(SmartWareDataPath);

                    if (!path.ToString().EndsWith(Path.DirectorySeparatorChar.ToString())) path.Append(Path.DirectorySeparatorChar);

                    string fileName = path.ToString();
                    fileName = Path.Combine(fileName, SmartWareExecutableName);
                    // Used as an existence check: a path whose attributes cannot be read counts as
                    // not installed.
                    if (INVALID_FILE_ATTRIBUTES != GetFileAttributes(fileName))
                        Version = FileVersionInfo.GetVersionInfo(fileName);
                    else
                    {
                        // Fallback: refills the builder with the Program Files path, replacing its
                        // earlier text, and looks in the parent of the data-path folder.
                        SHGetSpecialFolderPath(IntPtr.Zero, path, CSIDL_PROGRAM_FILES, 0);
                        if (!path.ToString().EndsWith(Path.DirectorySeparatorChar.ToString())) path.Append(Path.DirectorySeparatorChar);
                        path.Append(@"Contoso Storage\DALMEVIA SmartWare\");
                        fileName = path.ToString();
                        fileName = Path.Combine(fileName, SmartWareExecutableName);
                        if (INVALID_FILE_ATTRIBUTES != GetFileAttributes(fileName))
                            Version = FileVersionInfo.GetVersionInfo(fileName);
                    }
                }
                catch (Exception e)
                {
                    ApplicationLog.Instance.LogEvent(e);
                }
            }

            // Null when neither candidate exists or a lookup threw.
            return Version;
        }

        /// <summary>
        /// Get installed SmartWare version
        /// </summary>
        /// <returns>SmartWare installed SmartWare: 1.2.1.6</returns>
        public String getInstalledVersionString()
        {
            FileVersionInfo versionInfo = getInstalledVersionInfo();
            if (null != versionInfo)
                return versionInfo.FileVersion;
            else
                return String.Empty;
        }
    }
}
