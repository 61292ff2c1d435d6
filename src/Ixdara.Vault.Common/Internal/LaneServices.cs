/*
 * Manages the per-lane directory tree under a root folder, which is the "Vault" folder in common
 * application data unless redirect.xml names another root. GetRoot rereads the redirect file on
 * every call, GetLaneRoot appends the sanitized lane ID, and every other path here is built from
 * GetLaneRoot. Adapter versions are subfolders of Adapter\Versions named after the build time
 * stamp: InstallAdapter creates them, and the latest-path and latest-timestamp methods read them
 * back by sorting the names. The rest builds configuration and journal file names and reads,
 * writes or deletes those files, with all methods logging through one shared static logger.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Ixdara.Common;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Xml;
using GardaZo.POD.Logging;

namespace Ixdara.Vault.Common.Internal
{
    /// <summary>
    /// Contains static helper methods for accessing lane-related services (e.g. adapter versions,
    /// configuration files, and lane directory structure).
    /// </summary>
    public static class LaneServices
    {
        /// <summary>
        /// Installs a version of the Vault adapter to the root of the lane's directory structure.
        /// </summary>
        /// <param name="laneID">Unique identifier for the lane.</param>
        /// <param name="executableBuffer">Byte array containing the adapter executable code.</param>
        /// <param name="timeStamp">The time stamp of the adapter executable on the build machine.</param>
        public static void InstallAdapter(string laneID, Byte[] executableBuffer, DateTime timeStamp)
        {
            // Produces a 15-character name: four-digit year, then two-digit month and day, a
            // hyphen, then two-digit 24-hour hour, minute and second. The fixed width lets a plain
            // string sort order versions chronologically, and lets GetLatestAdapterTimestamp parse
            // the parts back at offsets 0, 4, 6, 9, 11 and 13.
            string timeStampString = String.Format("{0:0000}{1:00}{2:00}-{3:00}{4:00}{5:00}",
                timeStamp.Year, timeStamp.Month, timeStamp.Day, timeStamp.Hour, timeStamp.Minute,
                timeStamp.Second);
            string versionDir = Path.Combine(GetLaneRoot(laneID), "Adapter", "Versions", timeStampString);
            string execPath = Path.Combine(GetLaneRoot(laneID), 
                "Adapter", "Versions", timeStampString, "Zalledex.Vault.Adapter.exe");
            // The version folder's existence is the only install marker, so an existing folder
            // means the buffer is not written again, whatever files it holds.
            if(!Directory.Exists(versionDir))
            {
                // CreateDirectory also creates any missing parents, so the lane root and
                // Adapter\Versions need not exist beforehand.
                Directory.CreateDirectory(versionDir);
                using(FileStream stream = File.Create(execPath))
                {
                    stream.Write(executableBuffer, 0, executableBuffer.Length);
                }

                // The CRC32 of the executable, in decimal text, followed by the time stamp name is
                // the input to the hash stored beside the executable.
                UInt32 crc = CRC32.Compute(executableBuffer);
                string strToWrite = crc.ToString() + timeStampString;
                using(FileStream stream = File.Create(Path.Combine(GetLaneRoot(laneID), 
                    "Adapter", "Versions", timeStampString, "Zalledex.Vault.Utils2.dll")))
                {
                    // The SHA-1 digest of that text's UTF-8 bytes becomes the entire content of
                    // the companion file, so it changes whenever the executable bytes or the time
                    // stamp change.
                    using(SHA1CryptoServiceProvider cryptoService = new SHA1CryptoServiceProvider())
                    {
                        GardaZo.POD.ByteArray hash = new GardaZo.POD.ByteArray(
                            cryptoService.ComputeHash(Encoding.UTF8.GetBytes(strToWrite)));
                        stream.Write(hash.Bytes, 0, hash.Count);
                    }
                    stream.Close();
                }

                logger_.LogDebug("Installed adapter version '{0}'", timeStampString);
            }
            else
            {
                logger_.LogDebug("Adapter version already installed '{0}'", timeStampString);
            }
        }

        /// <summary>
        /// Gets whether a version of the Vault adapter is available.
        /// </summary>
        /// <param name="laneID">Unique identifier for the lane.</param>
        /// <returns>True if an adapter version is available, otherwise false.</returns>
        [Obsolete]
        public static bool IsAdapterAvailable(string laneID)
        {
            // Returns true as soon as Versions has any subdirectory, without checking that an
            // executable is inside it, unlike GetLatestAdapterPath.
            string adapterFolder = Path.Combine(GetLaneRoot(laneID), "Adapter", "Versions");
            if(Directory.Exists(adapterFolder))
            {
                List<string> subDirs = new List<string>(Directory.GetDirectories(adapterFolder));
                if (subDirs.Count > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the path to the latest available Vault adapter code.
        /// </summary>
        /// <param name="laneID">Unique identifier for the lane.</param>
        /// <returns>The path to the file containing the latest adapter code.</returns>
        /// <exception cref="System.IO.FileNotFoundException">Thrown if no adapter is available.</exception>
        public static string GetLatestAdapterPath(string laneID)
        {
            // Throws FileNotFoundException when no usable version exists, and this method does not
            // catch it.
            string adapter = InternalGetLatestAdapterPath(laneID);
            // The redirect file is looked for only at the default location; when it exists, the
            // adapter is copied to local storage and that copy's path is returned.
            if (File.Exists(LaneServices.GetRedirectFile()))
            {
                //determine the location of essential adapter files
                int versionsIdx = adapter.IndexOf(@"Versions");
                // Skips the 8 letters of "Versions" plus one separator to reach the 15-character
                // time stamp folder name, e.g. from
                // "...\Adapter\Versions\<stamp>\Zalledex.Vault.Adapter.exe" it takes exactly
                // <stamp>.
                string versionName = adapter.Substring(versionsIdx + 9, 15);
                string localLaneID = LaneServices.RemoveInvalidChars(laneID);
                string adapterDirectory = Path.GetDirectoryName(adapter);
                string adapterUtilsPath = Path.Combine(adapterDirectory, "Zalledex.Vault.Utils2.dll");
                // The local copy goes under the default common application data "Vault" folder,
                // not under the redirected root, because GetRoot is not used here.
                string newAdapterDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Vault",
                    localLaneID, "Temp", "Adapter", "Versions", versionName);
                string newAdapter = Path.Combine(newAdapterDirectory, Path.GetFileName(adapter));
                string newAdapterUtils = Path.Combine(newAdapterDirectory, Path.GetFileName(adapterUtilsPath));

                // Any creation or copy failure is logged and the original path under the
                // redirected root is returned.
                try
                {
                    //build local directory and copy files to anywhere other than the libs directory
                    if (!Directory.Exists(newAdapterDirectory))
                    {
                        logger_.LogDebug("Creating directory '{0}'", newAdapterDirectory);
                        Directory.CreateDirectory(newAdapterDirectory);
                    }
                    // File.Copy without overwrite throws if the target exists, so each file is
                    // copied only when absent, and a copy already made for this version is reused.
                    if (!File.Exists(newAdapter))
                    {
                        File.Copy(adapter, newAdapter);
                    }
                    if (!File.Exists(newAdapterUtils))
                    {
                        File.Copy(adapterUtilsPath, newAdapterUtils);
                    }
                    // Reached only after the folder and both files are in place, so the caller
                    // never gets a local path with a file missing.
                    adapter = newAdapter;
                }
                catch (Exception e)
                {
                    logger_.LogError("Failed to copy redirected adapter to local storage - {0}", e);
                }
            }
            return adapter;
        }

        /// <summary>
        /// Picks the last subfolder after sorting, checks that it holds the executable, and throws
        /// FileNotFoundException when the Versions folder is absent, empty, or its latest folder
        /// lacks the executable.
        /// </summary>
        private static string InternalGetLatestAdapterPath(string laneID)
        {
            string adapterFolder = Path.Combine(GetLaneRoot(laneID), "Adapter", "Versions");
            if (Directory.Exists(adapterFolder))
            {
                List<string> subDirs = new List<string>(Directory.GetDirectories(adapterFolder));
                if (subDirs.Count > 0)
                {
                    subDirs.Sort();  // subdirs are named for the datetime when built, directory names will sort by date chronologically
                    string latestAdapterVersionDir = subDirs[subDirs.Count - 1];
                    string execPath = Path.Combine(latestAdapterVersionDir, "Zalledex.Vault.Adapter.exe");
                    // Only the newest folder is considered, so an incomplete newest version causes
                    // a throw even if older ones are complete.
                    if (!File.Exists(execPath))
                    {
                        throw new FileNotFoundException("adapter code could not be found");
                    }
                    return execPath;
                }
                else
                {
                    throw new FileNotFoundException("adapter code could not be found");
                }
            }
            else
            {
                throw new FileNotFoundException("unable to find adapter code for given lane ID");
            }
        }

        /// <summary>
        /// Gets the added timestamp of the latest available Vault adapter code.
        /// </summary>
        /// <param name="laneID">Unique identifier for the lane.</param>
        /// <returns>The timestamp that was applied to the adapter files at install time.</returns>
        /// <exception cref="System.IO.FileNotFoundException">Thrown if no adapter is available.</exception>
        public static DateTime GetLatestAdapterTimestamp(string laneID)
        {
            // Uses the same newest-folder selection as InternalGetLatestAdapterPath but reads the
            // time back from the folder name instead of checking files.
            string adapterFolder = Path.Combine(GetLaneRoot(laneID), "Adapter", "Versions");
            if (Directory.Exists(adapterFolder))
            {
                List<string> subDirs = new List<string>(Directory.GetDirectories(adapterFolder));
                if (subDirs.Count > 0)
                {
                    subDirs.Sort();  // subdirs are named for the datetime when built, directory names will sort by date chronologically
                    string latestAdapterVersionDir = subDirs[subDirs.Count - 1];
                    // A directory name has no extension to strip, so this yields the whole folder
                    // name.
                    string versionStr = Path.GetFileNameWithoutExtension(latestAdapterVersionDir);
                    // A folder name not in the installed format makes Substring or Int32.Parse
                    // throw instead of returning a time.
                    int year = Int32.Parse(versionStr.Substring(0, 4));
                    int month = Int32.Parse(versionStr.Substring(4, 2));
                    int day = Int32.Parse(versionStr.Substring(6, 2));
                    int hour = Int32.Parse(versionStr.Substring(9, 2));
                    int minute = Int32.Parse(versionStr.Substring(11, 2));
                    int second = Int32.Parse(versionStr.Substring(13, 2));
                    // The result has an unspecified DateTimeKind, matching the time stamp that
                    // InstallAdapter formatted.
                    return new DateTime(year, month, day, hour, minute, second);
                }
                else
                {
                    throw new FileNotFoundException("adapter code could not be found");
                }
            }
            else
            {
                throw new FileNotFoundException("unable to find adapter code for given lane ID");
            }
        }

        /// <summary>
        /// Creates the standard directory structure for a lane with a given lane ID.
        /// </summary>
        /// <param name="laneID">Unique identifier for the lane.</param>
        public static void CreateLaneDirectoryStructure(string laneID)
        {
            // Creation failures are logged and rethrown, while a failure to adjust permissions is
            // only logged.
            string root = GetLaneRoot(laneID);
            string adapterFolder = Path.Combine(root, "Adapter", "Versions");
            string configFolder = Path.Combine(root, "Configuration");
            string dataFolder = Path.Combine(root, "Data");
            string logsFolder = Path.Combine(root, "Logs");

            try
            {
                // Each step creates only what is absent, so calling this repeatedly on an existing
                // lane is harmless.
                if (!Directory.Exists(root))
                {
                    Directory.CreateDirectory(root);
                }
                if (!Directory.Exists(adapterFolder))
                {
                    Directory.CreateDirectory(adapterFolder);
                }
                if (!Directory.Exists(configFolder))
                {
                    Directory.CreateDirectory(configFolder);
                }
                if (!Directory.Exists(dataFolder))
                {
                    Directory.CreateDirectory(dataFolder);
                }
                if (!Directory.Exists(logsFolder))
                {
                    Directory.CreateDirectory(logsFolder);
                }
                logger_.LogDebug("Created/checked directory structure for '{0}'", root);
            }
            catch (Exception e)
            {
                logger_.LogError("Failed to create directory structure for '{0}' - {1}", root, e);
                throw;
            }

            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(root);
                DirectorySecurity directorySecurity = directoryInfo.GetAccessControl();
                // Allows the local "Users" group to delete subfolders and files, inherited by
                // child folders and files, added to the existing rules rather than replacing them.
                FileSystemAccessRule fileSystemAccessRule = new FileSystemAccessRule(
                    @"Users",
                    FileSystemRights.DeleteSubdirectoriesAndFiles,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow);
                directorySecurity.AddAccessRule(fileSystemAccessRule);
                directoryInfo.SetAccessControl(directorySecurity);
            }
            catch (Exception e)
            {
                logger_.LogError("Failed to set permissions for directory '{0}' - {1}", root, e);
            }

        }

        private static string GetRedirectFile()
        {
            // The redirect file always lives in the default root, so a redirect never changes
            // where the redirect itself is read from.
            string defaultLaneRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Vault");
            return Path.Combine(defaultLaneRoot, @"redirect.xml");
        }

        /// <summary>
        /// Reads the root element named "redirect" and uses its text as the root; on a load error
        /// or missing element the exception is logged and the default root is kept, since the
        /// assignment happens only after InnerText succeeds.
        /// </summary>
        private static string GetRoot()
        {
            string laneRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Vault");
            string redirectFile = GetRedirectFile();

            if (File.Exists(redirectFile))
            {
                try
                {
                    XmlDocument document = new XmlDocument();
                    document.Load(redirectFile);
                    XmlNode node = document.SelectSingleNode("redirect");
                    laneRoot = node.InnerText;
                }
                catch (Exception e)
                {
                    logger_.LogError("Failed to load and parse redirect.xml - {0}", e);
                }
            }
            return laneRoot;
        }

        public static string GetLaneRoot(string laneIdentifier)
        {
            // GetRoot is evaluated on each call, so a change to redirect.xml takes effect for the
            // next path built.
            string localLaneId = RemoveInvalidChars(laneIdentifier);
            return Path.Combine(GetRoot(), localLaneId);
        }

        public static string GetLaneConfigDirectory(string laneIdentifier)
        {
            string laneRoot = GetLaneRoot(laneIdentifier);
            return Path.Combine(laneRoot, @"Configuration");
        }
        /// <summary>
        /// Latest maps to the V295 name, First has no version suffix, and any other version uses
        /// its enum name, e.g. for posIdentifier "7" Latest gives "POS.7.V295" and First gives
        /// "POS.7".
        /// </summary>
        public static string GetLaneConfigName(string posIdentifier,
            DataFileVersion version = DataFileVersion.Latest)
        {
            if (version == DataFileVersion.Latest)
            {
                return RemoveInvalidChars("POS." + posIdentifier + "." + DataFileVersion.V295.ToString());
            }
            else if (version == DataFileVersion.First)
            {
                return RemoveInvalidChars("POS." + posIdentifier);
            }
            else
            {
                return RemoveInvalidChars("POS." + posIdentifier + "." + version.ToString());
            }
        }

        /// <summary>
        /// Follows the same version-suffix rules as GetLaneConfigName with a "Journal." prefix,
        /// e.g. "Journal.7.V295" for Latest.
        /// </summary>
        public static string GetLaneJournalName(string posIdentifier,
            DataFileVersion version = DataFileVersion.Latest)
        {
            if (version == DataFileVersion.Latest)
            {
                return RemoveInvalidChars("Journal." + posIdentifier + "." + DataFileVersion.V295.ToString());
            }
            else if (version == DataFileVersion.First)
            {
                return RemoveInvalidChars("Journal." + posIdentifier);
            }
            else
            {
                return RemoveInvalidChars("Journal." + posIdentifier + "." + version.ToString());
            }
        }

        public static string GetLaneDataDirectory(string laneIdentifier)
        {
            string laneRoot = GetLaneRoot(laneIdentifier);
            return Path.Combine(laneRoot, @"Data");
        }

        /// <summary>
        /// Recursively deletes the whole current root, the redirected one if redirect.xml applies,
        /// including every lane's adapters, configuration, data and logs.
        /// </summary>
        public static void DeleteAllLanes()
        {
            string laneRoot = GetRoot();
            if (Directory.Exists(laneRoot))
            {
                Directory.Delete(laneRoot, true);
            }
        }

        /// <summary>
        /// Every subfolder of the root is returned by its folder name, which is the lane ID after
        /// RemoveInvalidChars, not necessarily the ID as first passed in.
        /// </summary>
        public static List<string> GetAllLaneIDs()
        {
            List<string> laneIDs = new List<string>();
            string laneRoot = GetRoot();
            if (Directory.Exists(laneRoot))
            {
                string[] subdirs = Directory.GetDirectories(laneRoot);
                foreach (string subdir in subdirs)
                {
                    laneIDs.Add(Path.GetFileName(subdir));
                }
            }
            return laneIDs;
        }

        /// <summary>
        /// Deletes both the unversioned and the V295 ".dat" configuration files for the POS; files
        /// that are absent are skipped.
        /// </summary>
        public static void DeleteConfiguration(string laneIdentifier, string posIdentifier)
        {
            string dataDir = GetLaneConfigDirectory(laneIdentifier);

            string[] fn = GetLaneConfigNames(posIdentifier);
            for (int i = 0; i < fn.Length; i++)
            {
                string fileName = fn[i];
                string filePath = Path.Combine(dataDir, fileName + ".dat");
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
        }

        /// <summary>
        /// Journals live in the Data folder, not the Configuration folder, and both the unversioned
        /// and V295 ".dat" names are removed when present.
        /// </summary>
        public static void DeleteJournal(string laneIdentifier, string posIdentifier)
        {
            string dataDir = GetLaneDataDirectory(laneIdentifier);
            string[] fn = GetLaneJournalNames(posIdentifier);
            for (int i = 0; i < fn.Length; i++)
            {
                string fileName = fn[i];
                string filePath = Path.Combine(dataDir, fileName + ".dat");
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
        }

        public static string GetLogDir(string laneIdentifier)
        {
            return Path.Combine(GetLaneRoot(laneIdentifier), "Logs");
        }

        /// <summary>
        /// Strips every character that Path.GetInvalidPathChars reports, e.g. a tab inside
        /// "a&lt;tab&gt;b" gives "ab". A null name makes Replace throw.
        /// </summary>
        public static string RemoveInvalidChars(string name)
        {
            char[] invalid = Path.GetInvalidPathChars();
            foreach (char invalidChar in invalid)
            {
                name = name.Replace(new string(invalidChar, 1), "");
            }
            return name;
        }

        /// <summary>
        /// Tests write access by creating and removing a "___test___" folder under Versions; any
        /// exception, including failure to remove a non-empty leftover, yields false. Creating the
        /// probe also creates any missing lane folders.
        /// </summary>
        public static bool CanCreateVersion(string laneID)
        {
            bool canWrite = false;
            try
            {
                string testPath = Path.Combine(GetLaneRoot(laneID), "Adapter", "Versions", "___test___");
                if (Directory.Exists(testPath))
                {
                    Directory.Delete(testPath);
                }
                Directory.CreateDirectory(testPath);
                if (Directory.Exists(testPath))
                {
                    Directory.Delete(testPath);
                }
                canWrite = true;
            }
            catch
            {
                // Exception is explicitly ignored
            }
            return canWrite;
        }

        #region Configuration file access and reading methods

        /// <summary>
        /// Dynamic and static settings are separate XML files in the lane's Configuration folder,
        /// named per POS, and are handled by parallel methods.
        /// </summary>
        public static SessionConfiguration ReadDynamicConfiguration(string laneID, string posID)
        {
            return SessionConfiguration.ReadFromFile(GetDynamicConfigPath(laneID, posID));
        }

        public static bool HasDynamicConfiguration(string laneID, string posID)
        {
            return File.Exists(GetDynamicConfigPath(laneID, posID));
        }

        public static void ClearDynamicConfiguration(string laneID, string posID)
        {
            string configPath = GetDynamicConfigPath(laneID, posID);
            if (File.Exists(configPath))
            {
                File.Delete(configPath);
            }
        }

        /// <summary>
        /// The old file is deleted before writing, so if WriteToFile fails there is no file for
        /// this POS afterwards.
        /// </summary>
        public static void WriteDynamicConfiguration(SessionConfiguration config, string laneID, string posID)
        {
            string configPath = GetDynamicConfigPath(laneID, posID);
            if (File.Exists(configPath))
            {
                File.Delete(configPath);
            }
            config.WriteToFile(configPath);
        }

        public static SessionConfiguration ReadStaticConfiguration(string laneID, string posID)
        {
            return SessionConfiguration.ReadFromFile(GetStaticConfigPath(laneID, posID));
        }

        /// <summary>
        /// Same delete-then-write order as WriteDynamicConfiguration, on the static file path.
        /// </summary>
        public static void WriteStaticConfiguration(SessionConfiguration config, string laneID, string posID)
        {
            string configPath = GetStaticConfigPath(laneID, posID);
            if (File.Exists(configPath))
            {
                File.Delete(configPath);
            }
            config.WriteToFile(configPath);
        }

        public static bool HasStaticConfiguration(string laneID, string posID)
        {
            return File.Exists(GetStaticConfigPath(laneID, posID));
        }

        public static void ClearStaticConfiguration(string laneID, string posID)
        {
            string configPath = GetStaticConfigPath(laneID, posID);
            if (File.Exists(configPath))
            {
                File.Delete(configPath);
            }
        }

        /// <summary>
        /// Lists the unversioned and V295 names in the form used by the delete methods; Latest is
        /// left out because it maps to the V295 name.
        /// </summary>
        private static string[] GetLaneConfigNames(string posIdentifier)
        {
            string[] fn = { GetLaneConfigName(posIdentifier, DataFileVersion.First),
                            GetLaneConfigName(posIdentifier, DataFileVersion.V295) };
            return fn;
        }

        private static string[] GetLaneJournalNames(string posIdentifier)
        {
            string[] fn = { GetLaneJournalName(posIdentifier, DataFileVersion.First),
                            GetLaneJournalName(posIdentifier, DataFileVersion.V295) };
            return fn;
        }

        /// <summary>
        /// The file name is sanitized but the directory comes from GetLaneConfigDirectory, e.g. POS
        /// "7" gives "&lt;lane root&gt;\Configuration\POS.7.Dynamic.xml".
        /// </summary>
        private static string GetDynamicConfigPath(string laneID, string posID)
        {
            string configDir = GetLaneConfigDirectory(laneID);
            string configFile = RemoveInvalidChars("POS." + posID + ".Dynamic.xml");
            return Path.Combine(configDir, configFile);
        }

        private static string GetStaticConfigPath(string laneID, string posID)
        {
            string configDir = GetLaneConfigDirectory(laneID);
            string configFile = RemoveInvalidChars("POS." + posID + ".Static.xml");
            return Path.Combine(configDir, configFile);
        }

        #endregion

        /// <summary>
        /// Shared by every method; static initialization finishes before any static method runs, so
        /// placing it last does not leave it null.
        /// </summary>
        private static ClassLogger logger_ = new ClassLogger(false);
    }
}
