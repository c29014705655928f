/*
 * Loads and saves driver configuration tables as XML files and checks configured rows for
 * validity. Each Load method reads one typed DataTable under the shared syncXmlFile lock and
 * returns an empty table when the file is missing or tiny; the connections and hardware loaders
 * also upgrade older rows as they load. Each Save method writes a table back and grants local
 * Users modify rights when it creates the file. ConfigDir must be set first, and the plug-and-play
 * file alone may move to a per-user folder. The checks report whether a row fits its connection
 * type and an allowed-type bit mask.
 */
using LANNEZO3;
using System;
using System.Data;
using System.IO;

namespace SolreVik
{
    public static class DriverConfigXml
    {
        #region config directory

        /// <summary>
        /// One lock shared by every load and save here, so access to all six files is serialized
        /// within this process; a Monitor lock does not coordinate with other processes. Monitor
        /// locks are re-entrant, which lets LoadPlugAndPlayXml, SavePlugAndPlayXml and
        /// LoadHardwareXml call other members that take the same lock on the same thread.
        /// </summary>
        private static object syncXmlFile = new Object();
        /// <summary>
        /// Folder that every file name except the relocated plug-and-play file is combined with. It
        /// must be set before any Load or Save call, because Path.Combine throws
        /// ArgumentNullException on null. The Load methods only catch FileNotFoundException, so
        /// that exception reaches their callers, while the Try wrappers turn it into an empty
        /// table.
        /// </summary>
        public static string ConfigDir;

        /// <summary>
        /// Read-only identifiers parsed from constant strings during type initialization; nothing
        /// in this class reads them.
        /// </summary>
        public static readonly Guid ForwardFileGuid = new Guid("{9A2F2FCA-F2BA-4a16-A5CD-2B2F694583EB}");
        public static readonly Guid ForwardMailGuid = new Guid("{0B9382AA-C384-44cb-83A7-D3287A03943D}");
        public static readonly Guid ForwardActiveSyncGuid = new Guid("{D5DBC37C-C489-4925-90BC-7BA06EA208DC}");

        public static readonly Guid FileDriverFinanceImportGuid = new Guid("{9CA9DD5F-DF30-4A1E-A0DE-D8B15632BF56}");
        public static readonly Guid FileDriverUserImportGuid = new Guid("{A3BB9423-D061-46CB-B1ED-074D305C7350}");
        public static readonly Guid FileDriverStatImportGuid = new Guid("{5DDB483C-AED1-48FC-8612-AB3C49A84CFE}");
        public static readonly Guid FileDriverBtrImportGuid = new Guid("{BAD080E7-2CE1-49F4-9F4C-1CBE0F37D708}");

        public static readonly Guid OrderImporterGuid = new Guid("{F4C6913A-7688-476c-ACC6-A9E32FA5297B}");
        public static readonly Guid UvvShedulerGuid = new Guid("{92D47A83-7D1E-459d-BC33-F5F74F55E2D2}");
        public static readonly Guid ShedulerGuid = new Guid("{983D25D4-99F7-451a-821F-D36E2B7A74D1}");
        public static readonly Guid StatLogTaskGuid = new Guid("{5F7F6D9B-653E-41CF-81C6-474EE43C6421}");
        public static readonly Guid RieWorkerGuid = new Guid("{6ADCE0A4-6CA7-402F-B127-04FE3C7C23E5}");
        public static readonly Guid FinanceCalcTaskGuid = new Guid("{B3C16C62-D721-4FA3-A78D-F23D6259B9A3}");
        public static readonly Guid RieAppWorkerGuid = new Guid("{D1ECC990-265E-4E08-A37B-BC936A6775F9}");
        public static readonly Guid CompressGpsTaskGuid = new Guid("{E5D0AC2B-0083-4655-81E6-640BDD3061B5}");

        /// <summary>
        /// Cache for ConfigDirApi; it stays null until the first read of that property.
        /// </summary>
        private static string configDirApi = null;
        public static string ConfigDirApi
        {
            // Resolves the folder on the first read through LannezoGlobalSettings.CreateDirectory
            // and returns the cached path afterwards. It does not depend on ConfigDir.
            get
            {
                if (configDirApi == null)
                {
                    configDirApi = LannezoGlobalSettings.CreateDirectory(Branding.GetCommonApplicationFolder("LANNEZOApi"));
                }
                return configDirApi;
            }
        }

        /// <summary>
        /// File names that the Load and Save methods combine with ConfigDir; PlugAndPlayXml may
        /// instead be placed in the per-user folder that PlugAndPlayConfigFilename picks.
        /// </summary>
        public const string ForwardsXml = "Forwards.xml";
        public const string FileDriverXml = "FileDriver.xml";
        public const string ConnectionsXml = "Connections.xml";
        public const string HardwareXml = "Hardware.xml";
        public const string PlugAndPlayXml = "PlugAndPlay.xml";
        public const string ActiveSyncDirsXml = "ActiveSyncDirs.xml";

        #region PlugAndPlayManager

        /// <summary>
        /// Cache for the resolved plug-and-play path; once set, nothing in this class clears or
        /// recomputes it.
        /// </summary>
        private static string plugAndPlayConfigFilename = null;

        public static string PlugAndPlayConfigFilename
        {
            // Decides where the plug-and-play file lives by trying the shared copy. It reads the
            // existing file, writes it straight back to prove the location is writable, and adds
            // the Users rule when it has just created the file. If reading or writing throws
            // UnauthorizedAccessException, the per-user path is cached and returned without any
            // check of that path. Any other exception propagates and leaves the cache null, so the
            // next read runs the probe again.
            get
            {
                if (plugAndPlayConfigFilename == null)
                {
                    var dt = new DataSetDriverConfig.DbPlugAndPlayManagerDataTable();
                    var filename = Path.Combine(ConfigDir, PlugAndPlayXml);
                    lock (syncXmlFile)
                    {
                        try
                        {
                            // Files of two bytes or less are treated as empty and not parsed, as
                            // in the Load methods; the empty table is then written over them.
                            if (System.IO.File.Exists(filename) && new FileInfo(filename).Length > 2)
                            {
                                try
                                {
                                    dt.ReadXml(filename);
                                }
                                catch (UnauthorizedAccessException)
                                {
                                    // A shared file that cannot be read switches this process to
                                    // the per-user copy for the rest of its run.
                                    plugAndPlayConfigFilename = System.IO.Path.Combine(GetUserPlugAndPlayConfigDir(), PlugAndPlayXml);
                                    return plugAndPlayConfigFilename;
                                }
                                catch
                                {
                                    // Any other read failure, such as malformed XML, drops the
                                    // partial content, so the write below replaces the shared file
                                    // with an empty table.
                                    dt = new DataSetDriverConfig.DbPlugAndPlayManagerDataTable();
                                }
                            }

                            // This is checked before the write because WriteXml creates the file,
                            // and the access rule is only added to a file that this call created.
                            var newfile = !File.Exists(filename);
                            // The file is rewritten even when it was just read, so a read-only
                            // location surfaces here as UnauthorizedAccessException and takes the
                            // per-user fallback below.
                            dt.WriteXml(filename);
                            if (newfile)
                            {
                                // Failures while setting the access rule are ignored and do not
                                // change the path that gets chosen.
                                try
                                {
                                    var dir = new DirectoryInfo(filename);
                                    var security = dir.GetAccessControl();
                                    // Allow Users modify access
                                    security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null), System.Security.AccessControl.FileSystemRights.Modify, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.NoPropagateInherit, System.Security.AccessControl.AccessControlType.Allow));
                                    dir.SetAccessControl(security);
                                }
                                catch { }
                            }
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // The same fallback covers access denied on the existence check or on
                            // the write.
                            plugAndPlayConfigFilename = System.IO.Path.Combine(GetUserPlugAndPlayConfigDir(), PlugAndPlayXml);
                            return plugAndPlayConfigFilename;
                        }
                    }
                    // The shared path is cached only after the read and the write have both
                    // completed.
                    plugAndPlayConfigFilename = filename;
                }
                return plugAndPlayConfigFilename;
            }
        }

        /// <summary>
        /// Returns false only for UnauthorizedAccessException. Any other exception propagates to
        /// the caller. What succeeds here is reading the ACL, not an actual write.
        /// </summary>
        static bool hasWriteAccessToFolder(string folderPath)
        {
            try
            {
                // Attempt to get a list of security permissions from the folder. 
                // This will raise an exception if the path is read only or do not have access to view the permissions. 
                System.IO.Directory.GetAccessControl(folderPath);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Mirrors the shared folder under the roaming application data folder when ConfigDir lies
        /// below the common application data folder. The comparison ignores case through ToLower,
        /// but the remainder keeps ConfigDir's own casing. Example: ConfigDir
        /// C:\ProgramData\X\Config with common folder C:\ProgramData gives the roaming folder plus
        /// \X\Config, joined by plain concatenation because the remainder starts with a separator.
        /// Any other ConfigDir falls back to a subfolder named by Branding.LANNEZO_Key, and either
        /// result is passed through LannezoGlobalSettings.CreateDirectory.
        /// </summary>
        static string GetUserPlugAndPlayConfigDir()
        {
            string userDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string commonAppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).ToLower();
            if (ConfigDir.ToLower().StartsWith(commonAppDataDir))
            {
                return LannezoGlobalSettings.CreateDirectory(userDir + ConfigDir.Substring(commonAppDataDir.Length));
            }
            return LannezoGlobalSettings.CreateDirectory(Path.Combine(userDir, Branding.LANNEZO_Key));
        }

        #endregion

        /// <summary>
        /// Reads from whichever path PlugAndPlayConfigFilename resolves, which may be the per-user
        /// copy. The first call can therefore create or rewrite the shared file as a side effect.
        /// As in every Load method, FileInfo.Length throws FileNotFoundException for a missing
        /// file, and that exception is caught so the caller gets an empty table. Parse errors and
        /// other IO errors propagate.
        /// </summary>
        public static DataSetDriverConfig.DbPlugAndPlayManagerDataTable LoadPlugAndPlayXml()
        {
            var dt = new DataSetDriverConfig.DbPlugAndPlayManagerDataTable();
            try
            {
                lock (syncXmlFile)
                {
                    var fi = new FileInfo(PlugAndPlayConfigFilename);
                    if (fi.Length > 2)
                    {
                        dt.ReadXml(PlugAndPlayConfigFilename);
                    }
                }
            }
            catch (FileNotFoundException) { }
            return dt;
        }

        /// <summary>
        /// Same read pattern as LoadPlugAndPlayXml, always from ConfigDir and with no upgrade step
        /// applied to the rows.
        /// </summary>
        public static DataSetDriverConfig.DbForwardManagerDataTable LoadForwardsXml()
        {
            var dt = new DataSetDriverConfig.DbForwardManagerDataTable();
            try
            {
                lock (syncXmlFile)
                {
                    var fi = new FileInfo(Path.Combine(ConfigDir, ForwardsXml));
                    if (fi.Length > 2)
                    {
                        dt.ReadXml(Path.Combine(ConfigDir, ForwardsXml));
                    }
                }
            }
            catch (FileNotFoundException) { }
            return dt;
        }

        /// <summary>
        /// Same read pattern for the file-driver table; rows are returned exactly as stored.
        /// </summary>
        public static DataSetDriverConfig.DbFileManagerDataTable LoadFileDriverXml()
        {
            var dt = new DataSetDriverConfig.DbFileManagerDataTable();
            try
            {
                lock (syncXmlFile)
                {
                    var fi = new FileInfo(Path.Combine(ConfigDir, FileDriverXml));
                    if (fi.Length > 2)
                    {
                        dt.ReadXml(Path.Combine(ConfigDir, FileDriverXml));
                    }
                }
            }
            catch (FileNotFoundException) { }
            return dt;
        }

        /// <summary>
        /// Swallows every exception from LoadConnectionsXml, including parse errors and an unset
        /// ConfigDir, and returns an empty table. Callers therefore cannot tell a broken file from
        /// a missing one.
        /// </summary>
        public static DataSetDriverConfig.DbOrderManagerDataTable TryLoadConnectionsXml()
        {
            try
            {
                return DriverConfigXml.LoadConnectionsXml();
            }
            catch
            {
                return new DataSetDriverConfig.DbOrderManagerDataTable();
            }
        }

        /// <summary>
        /// Reads the connections table and upgrades older rows in place, saving the file only when
        /// at least one row changed.
        /// </summary>
        public static DataSetDriverConfig.DbOrderManagerDataTable LoadConnectionsXml()
        {
            var dt = new DataSetDriverConfig.DbOrderManagerDataTable();
            try
            {
                lock (syncXmlFile)
                {
                    var fi = new FileInfo(Path.Combine(ConfigDir, ConnectionsXml));
                    if (fi.Length > 2)
                    {
                        bool save = false;
                        dt.ReadXml(Path.Combine(ConfigDir, ConnectionsXml));
                        foreach (DataSetDriverConfig.DbOrderManagerRow row in dt.Rows)
                        {
                            // Rows with no ConfigVersion or a version below 2 get the bits of 48
                            // ORed into each non-zero condition mask, while masks that are zero
                            // stay zero. For example, a mask of 5 becomes 5 | 48 = 53, and a mask
                            // of 53 stays 53. Setting ConfigVersion to 2 keeps the upgrade from
                            // running again on the next load.
                            if (row.IsConfigVersionNull() || row.ConfigVersion < 2)
                            {
                                if (row.DoInfoOrderConditions > 0)
                                {
                                    row.DoInfoOrderConditions |= 48L;
                                }
                                if (row.DoStateOrderConditions > 0)
                                {
                                    row.DoStateOrderConditions |= 48L;
                                }
                                if (row.AutoReadLogConditions > 0)
                                {
                                    row.AutoReadLogConditions |= 48L;
                                }
                                row.ConfigVersion = 2;
                                save = true;
                            }
                        }
                        if (save)
                        {
                            // The file already exists at this point, so calling WriteXml directly
                            // skips only the access-rule step, which SaveConnectionsXml would not
                            // run for an existing file anyway.
                            dt.WriteXml(Path.Combine(ConfigDir, ConnectionsXml));
                        }
                    }
                }
            }
            catch (FileNotFoundException) { }
            return dt;
        }

        /// <summary>
        /// Returns an empty table on any failure, the same way TryLoadConnectionsXml does.
        /// </summary>
        public static DataSetDriverConfig.DbStdHardwareManagerDataTable TryLoadHardwareXml()
        {
            try
            {
                return DriverConfigXml.LoadHardwareXml();
            }
            catch
            {
                return new DataSetDriverConfig.DbStdHardwareManagerDataTable();
            }
        }

        /// <summary>
        /// Reads the hardware table, replaces two retired HardwareIDs with fresh ones, and saves
        /// the file if any row was replaced. It then maps old HardwareConnection codes in the
        /// returned rows.
        /// </summary>
        public static DataSetDriverConfig.DbStdHardwareManagerDataTable LoadHardwareXml()
        {
            var dt = new DataSetDriverConfig.DbStdHardwareManagerDataTable();
            try
            {
                lock (syncXmlFile)
                {
                    var fi = new FileInfo(Path.Combine(ConfigDir, HardwareXml));
                    if (fi.Length > 2)
                    {
                        dt.ReadXml(Path.Combine(ConfigDir, HardwareXml));
                        var save = false;
                        Guid olduvv = new Guid("{2C3FBB85-B86C-42ca-A032-E5FB63FD0535}");
                        Guid oldlin = new Guid("{60B1C213-E02A-4b24-9559-730893D52222}");
                        foreach (DataSetDriverConfig.DbStdHardwareManagerRow row in dt.Rows)
                        {
                            // Each matching row gets its own random Guid, so two rows with the
                            // same retired ID end up with different IDs. SaveHardwareXml takes the
                            // same lock again, which is allowed on this thread.
                            if (row.HardwareID == oldlin || row.HardwareID == olduvv)
                            {
                                row.HardwareID = Guid.NewGuid();
                                save = true;
                            }
                        }
                        if (save)
                        {
                            DriverConfigXml.SaveHardwareXml(dt);
                        }
                    }
                }
            }
            catch (FileNotFoundException) { }

            // This runs on every load, outside the lock and also on an empty table. It maps stored
            // code 1 to UvvPci and code 2 to SerialExtP07Backup and leaves every other value
            // unchanged. Only the returned table changes, because the save above happens before
            // this mapping; the file keeps the old codes until a caller saves the table.
            foreach (DataSetDriverConfig.DbStdHardwareManagerRow row in dt.Rows)
            {
                switch (row.HardwareConnection)
                {
                    case 1:
                        row.HardwareConnection = (int)StdHardwareType.UvvPci;
                        break;
                    case 2:
                        row.HardwareConnection = (int)StdHardwareType.SerialExtP07Backup;
                        break;
                }
            }
            return dt;
        }

        /// <summary>
        /// Returns an empty table on any failure, the same way the other Try wrappers do.
        /// </summary>
        public static DataSetDriverConfig.DbActiveSyncDirsDataTable TryLoadActiveSyncDirsXml()
        {
            try
            {
                return DriverConfigXml.LoadActiveSyncDirsXml();
            }
            catch
            {
                return new DataSetDriverConfig.DbActiveSyncDirsDataTable();
            }
        }

        /// <summary>
        /// Same read pattern as LoadForwardsXml for the ActiveSync folder list;
        /// IsForwardConnectionValid reads it through the Try wrapper.
        /// </summary>
        public static DataSetDriverConfig.DbActiveSyncDirsDataTable LoadActiveSyncDirsXml()
        {
            var dt = new DataSetDriverConfig.DbActiveSyncDirsDataTable();
            try
            {
                lock (syncXmlFile)
                {
                    var fi = new FileInfo(Path.Combine(ConfigDir, ActiveSyncDirsXml));
                    if (fi.Length > 2)
                    {
                        dt.ReadXml(Path.Combine(ConfigDir, ActiveSyncDirsXml));
                    }
                }
            }
            catch (FileNotFoundException) { }
            return dt;
        }

        /// <summary>
        /// Writes to the resolved plug-and-play path, possibly the per-user copy, with no
        /// access-rule step. Reading the property inside the lock may itself run the first-time
        /// probe, which takes the same lock again.
        /// </summary>
        public static void SavePlugAndPlayXml(DataSetDriverConfig.DbPlugAndPlayManagerDataTable dt)
        {
            lock (syncXmlFile)
            {
                dt.WriteXml(DriverConfigXml.PlugAndPlayConfigFilename);
            }
        }

        /// <summary>
        /// Records whether the file existed before writing and then writes it. Only a newly created
        /// file gets the Users modify rule, and failures while setting it are ignored. Errors from
        /// WriteXml itself, such as denied access, propagate to the caller.
        /// </summary>
        public static void SaveForwardXml(DataSetDriverConfig.DbForwardManagerDataTable dt)
        {
            lock (syncXmlFile)
            {
                var filename = Path.Combine(ConfigDir, ForwardsXml);
                var newfile = !File.Exists(filename);
                dt.WriteXml(Path.Combine(ConfigDir, ForwardsXml));

                if (newfile)
                {
                    try
                    {
                        var dir = new DirectoryInfo(filename);
                        var security = dir.GetAccessControl();
                        // Allow Users modify access
                        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null), System.Security.AccessControl.FileSystemRights.Modify, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.NoPropagateInherit, System.Security.AccessControl.AccessControlType.Allow));
                        dir.SetAccessControl(security);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Same write-then-grant sequence as SaveForwardXml, for the file-driver table.
        /// </summary>
        public static void SaveFileDriverXml(DataSetDriverConfig.DbFileManagerDataTable dt)
        {
            lock (syncXmlFile)
            {
                var filename = Path.Combine(ConfigDir, FileDriverXml);
                var newfile = !File.Exists(filename);
                dt.WriteXml(filename);
                if (newfile)
                {
                    try
                    {
                        var dir = new DirectoryInfo(filename);
                        var security = dir.GetAccessControl();
                        // Allow Users modify access
                        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null), System.Security.AccessControl.FileSystemRights.Modify, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.NoPropagateInherit, System.Security.AccessControl.AccessControlType.Allow));
                        dir.SetAccessControl(security);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Same write-then-grant sequence as SaveForwardXml, for the connections table.
        /// </summary>
        public static void SaveConnectionsXml(DataSetDriverConfig.DbOrderManagerDataTable dt)
        {
            lock (syncXmlFile)
            {
                var filename = Path.Combine(ConfigDir, ConnectionsXml);
                var newfile = !File.Exists(filename);
                dt.WriteXml(filename);
                if (newfile)
                {
                    try
                    {
                        var dir = new DirectoryInfo(filename);
                        var security = dir.GetAccessControl();
                        // Allow Users modify access
                        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null), System.Security.AccessControl.FileSystemRights.Modify, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.NoPropagateInherit, System.Security.AccessControl.AccessControlType.Allow));
                        dir.SetAccessControl(security);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Same write-then-grant sequence as SaveForwardXml. LoadHardwareXml also calls it while
        /// already holding the lock.
        /// </summary>
        public static void SaveHardwareXml(DataSetDriverConfig.DbStdHardwareManagerDataTable dt)
        {
            lock (syncXmlFile)
            {
                var filename = Path.Combine(ConfigDir, HardwareXml);
                var newfile = !File.Exists(filename);
                dt.WriteXml(Path.Combine(ConfigDir, HardwareXml));
                if (newfile)
                {
                    try
                    {
                        var dir = new DirectoryInfo(filename);
                        var security = dir.GetAccessControl();
                        // Allow Users modify access
                        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null), System.Security.AccessControl.FileSystemRights.Modify, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.NoPropagateInherit, System.Security.AccessControl.AccessControlType.Allow));
                        dir.SetAccessControl(security);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Same write-then-grant sequence as SaveForwardXml, for the ActiveSync folder list.
        /// </summary>
        public static void SaveActiveSyncDirXml(DataSetDriverConfig.DbActiveSyncDirsDataTable dt)
        {
            lock (syncXmlFile)
            {
                var filename = Path.Combine(ConfigDir, ActiveSyncDirsXml);
                var newfile = !File.Exists(filename);
                dt.WriteXml(Path.Combine(ConfigDir, ActiveSyncDirsXml));
                if (newfile)
                {
                    try
                    {
                        var dir = new DirectoryInfo(filename);
                        var security = dir.GetAccessControl();
                        // Allow Users modify access
                        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null), System.Security.AccessControl.FileSystemRights.Modify, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.NoPropagateInherit, System.Security.AccessControl.AccessControlType.Allow));
                        dir.SetAccessControl(security);
                    }
                    catch { }
                }
            }
        }

        #endregion

        #region valid check

        /// <summary>
        /// Returns null when the row is usable and otherwise the translated message for the first
        /// problem found. The type-specific address checks run before the allowed-type mask check,
        /// so a row with a bad address reports that problem even when its type is also not allowed.
        /// Types without a case here only get the mask check.
        /// </summary>
        public static string IsHardwareConnectionValid(DataSetDriverConfig.DbOrderManagerRow row, HardwareConnectionTypes ValidHardwareConnections)
        {
            switch ((HardwareConnectionTypes)row.HardwareConnection)
            {
                case HardwareConnectionTypes.UvvIp:
                case HardwareConnectionTypes.StkIp:
                case HardwareConnectionTypes.OKProIp:
                    if (row.HardwareAddress == "")
                    {
                        return SolreVikCommonTranslation.NoHardwareAddress;
                    }
                    break;
                case HardwareConnectionTypes.UvvSerial:
                    // In network mode the address must be host:port with an integer port and a
                    // non-blank host. Example: myhost:4001 passes, myhost gives InvalidIPHost,
                    // a:b:1 gives InvalidIPHost because it splits into three parts, and :4001
                    // gives NoIPHost.
                    if (row.HardwareConfig == "Network")
                    {
                        var parts = row.HardwareAddress.Split(':');
                        var port = 0;
                        if (parts.Length != 2 || !int.TryParse(parts[1], out port))
                        {
                            return SolreVikCommonTranslation.InvalidIPHost;
                        }

                        if (parts[0].Trim() == "")
                        {
                            return SolreVikCommonTranslation.NoIPHost;
                        }
                    }
                    else
                    {
                        if (row.HardwareAddress == "")
                        {
                            return SolreVikCommonTranslation.NoHardwareAddress;
                        }
                    }
                    break;
                case HardwareConnectionTypes.OKProSerial:
                    if (!string.IsNullOrWhiteSpace(row.HardwareConfig) && !row.HardwareConfig.StartsWith("stick"))
                    {
                        if (row.HardwareAddress == "" || row.HardwareAddress == "0.0.0.0")
                        {
                            return SolreVikCommonTranslation.NoAccessPoint;
                        }
                        else if (row.HardwareAddress != "127.0.0.0")
                        {
                            var parts = row.ReturnAddress.Split(':');
                            if (parts.Length <= 1 || parts[0] == "" || parts[0] == "0.0.0.0" || parts[1] == "" || parts[1] == "0")
                            {
                                return SolreVikCommonTranslation.NoResponsePort;
                            }
                        }
                    }
                    break;
                case HardwareConnectionTypes.OKProModular:
                    // Config text that does not parse falls back to defaults with both Bluetooth
                    // and WLAN enabled and a non-blank WLAN address, so such a row passes both
                    // checks below.
                    var hwconfig = ModularProDriverConfig.Deserialize(row.HardwareConfig);
                    if (!hwconfig.UseBluetooth && !hwconfig.UseWLAN)
                    {
                        return SolreVikCommonTranslation.NoConnectionType;
                    }
                    if (hwconfig.UseWLAN && string.IsNullOrWhiteSpace(hwconfig.AddressWLAN))
                    {
                        return SolreVikCommonTranslation.NoWlanNetwork;
                    }
                    break;
                case HardwareConnectionTypes.UvvApi:
                    {
                        // Any non-blank text from the firewall check is returned unchanged as the
                        // error message.
                        var check = DriverConfigApiValid.IsApiFirewallOk(row);
                        if (!string.IsNullOrWhiteSpace(check))
                        {
                            return check;
                        }
                    }
                    break;
            }
            // Connection types are tested as bits against the allowed mask. Example: a connection
            // value of 4 passes a mask of 5 (4 & 5 = 4) but fails a mask of 3 (4 & 3 = 0).
            if ((row.HardwareConnection & (int)ValidHardwareConnections) == 0)
            {
                return SolreVikCommonTranslation.DriverNeedsSoftwareModul;
            }
            return null;
        }

        /// <summary>
        /// Unlike IsHardwareConnectionValid, this checks the allowed-type mask first and returns
        /// only a bool. Types without a case return false.
        /// </summary>
        public static bool IsForwardConnectionValid(DataSetDriverConfig.DbForwardManagerRow row, ForwardConnectionTypes ValidForwardConnections)
        {
            if ((row.HardwareConnection & (int)ValidForwardConnections) == 0)
            {
                return false;
            }

            switch ((ForwardConnectionTypes)row.HardwareConnection)
            {
                case ForwardConnectionTypes.FileForward:
                    return true;
                case ForwardConnectionTypes.MailForward:
                    return true;
                case ForwardConnectionTypes.ActiveSync:
                    // The folder list is reloaded on every call. It is valid only if it has at
                    // least one entry and every listed folder exists. A load failure yields an
                    // empty table and therefore false.
                    using (var dt = TryLoadActiveSyncDirsXml())
                    {
                        foreach (DataSetDriverConfig.DbActiveSyncDirsRow dr in dt.Rows)
                        {
                            if (!Directory.Exists(dr.ActiveSyncDir))
                            {
                                return false;
                            }
                        }
                        return dt.Count > 0;
                    }
            }
            return false;
        }

        /// <summary>
        /// For each importer type, the matching AutoSums entry must be valid while a database is
        /// open. With no database open, that check is skipped and only the watched folder in
        /// HardwareAddress must exist. Any other type returns false.
        /// </summary>
        public static bool IsFileDriverValid(DataSetDriverConfig.DbFileManagerRow row, LannezoAutoSums AutoSums, bool IsDatabaseOpen)
        {
            switch ((FileDriverTypes)row.HardwareConnection)
            {
                case FileDriverTypes.FinanceImportFileWatcherDriver:
                    if (IsDatabaseOpen && !AutoSums.Finance.Valid)
                    {
                        return false;
                    }
                    return Directory.Exists(row.HardwareAddress);
                case FileDriverTypes.UserImportFileWatcherDriver:
                    if (IsDatabaseOpen && !AutoSums.UserImportDriver.Valid)
                    {
                        return false;
                    }
                    return Directory.Exists(row.HardwareAddress);
                case FileDriverTypes.StatImportFileWatcherDriver:
                    if (IsDatabaseOpen && !AutoSums.StatImportDriver.Valid)
                    {
                        return false;
                    }
                    return Directory.Exists(row.HardwareAddress);
                case FileDriverTypes.BtrImportFileWatcherDriver:
                    if (IsDatabaseOpen && !AutoSums.BtrImportDriver.Valid)
                    {
                        return false;
                    }
                    return Directory.Exists(row.HardwareAddress);
            }
            return false;
        }

        public static bool IsStandardHardwareValid(DataSetDriverConfig.DbStdHardwareManagerRow row, LannezoAutoSums AutoSums)
        {
            // The type bit must lie in both ValidStdHardwares and AllHardware, but only while a
            // database is open; otherwise the mask is not checked.
            if (AutoSums.IsDatabaseOpen && (row.HardwareConnection & (int)AutoSums.ValidStdHardwares & (int)StdHardwareType.AllHardware) == 0)
            {
                return false;
            }

            switch ((StdHardwareType)row.HardwareConnection)
            {
                case StdHardwareType.UvvPci:
                    return row.HardwareAddress != "";
                case StdHardwareType.SerialExtP07Backup:
                    // Needs an SMTP server, a username and password when SmtpNeedAuth is set, and
                    // a POP3 server, username and password when UsePop3 is set. Because && binds
                    // tighter than ||, the POP3 fields are only required when UsePop3 is true.
                    if (row.SmtpServer != "" && (!row.SmtpNeedAuth || ((row.SmtpUsername != "") && (row.SmtpPassword != ""))) && (!row.UsePop3 || row.Pop3Server != "" && row.Pop3Username != "" && row.Pop3Password != ""))
                    {
                        return true;
                    }
                    return false;
            }
            return false;
        }
        #endregion
    }
}
