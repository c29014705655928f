/*
 * Tests the reading, writing, load-time upgrading and checking of the driver configuration tables,
 * each in its own empty temporary folder set as ConfigDir. Most tests load a table, add rows, save
 * it and load again, so both the save path and the load-time rewrites are checked against the
 * files on disk. Translation fetches the library's own message texts so expected results follow
 * them, and Connection builds an order row in an unsaved table; the API firewall tests use both.
 */
using System;
using System.IO;
using System.Reflection;
using LANNEZO3;
using SolreVik;
using Xunit;

// The library keeps its state in statics (ConfigDir, the netsh cache): the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DriverConfigXmlTests : IDisposable
{
    /// <summary>
    /// A fresh folder per instance keeps one test's files out of the next; Dispose deletes it with
    /// all it holds.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    public DriverConfigXmlTests()
    {
        Directory.CreateDirectory(dir);
        // Set before any test body runs, so every load and save that follows reads and writes in
        // dir.
        DriverConfigXml.ConfigDir = dir;
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    [Fact]
    public void ConnectionsAreUpgradedOnLoadAndWrittenBack()
    {
        var dt = DriverConfigXml.LoadConnectionsXml();
        // By the asserts below, the numbers after the type, address and two texts are the info,
        // state and log conditions and ConfigVersion: here 1, 0, 2 and version 1.
        dt.AddDbOrderManagerRow(1, "host", "", "", 1, 0, 2, 1);
        var current = dt.NewDbOrderManagerRow();
        current.DoInfoOrderConditions = 1;
        current.ConfigVersion = 2;
        dt.AddDbOrderManagerRow(current);
        dt.AddDbOrderManagerRow(dt.NewDbOrderManagerRow());
        // A row whose ConfigVersion is null is upgraded just like version 1: its state value 4
        // becomes 52.
        dt[2].DoStateOrderConditions = 4;
        dt[2].SetConfigVersionNull();
        DriverConfigXml.SaveConnectionsXml(dt);

        var loaded = DriverConfigXml.LoadConnectionsXml();
        Assert.Equal(3, loaded.Count);
        // Version 1 is upgraded on load: each value shown moves up by 48 (1 to 49, 2 to 50), zero
        // stays 0, and ConfigVersion becomes 2.
        Assert.Equal(new long[] { 49, 0, 50, 2 }, new long[] { loaded[0].DoInfoOrderConditions, loaded[0].DoStateOrderConditions, loaded[0].AutoReadLogConditions, loaded[0].ConfigVersion });
        // The row already at version 2 keeps its value 1.
        Assert.Equal(1, loaded[1].DoInfoOrderConditions);
        Assert.Equal(52, loaded[2].DoStateOrderConditions);
        Assert.Equal(2, loaded[2].ConfigVersion);

        // The file itself now holds the upgraded values, so loading wrote them back rather than
        // only changing the table in memory.
        var written = File.ReadAllText(Path.Combine(dir, DriverConfigXml.ConnectionsXml));
        Assert.Contains("<DoInfoOrderConditions>49</DoInfoOrderConditions>", written);
        Assert.DoesNotContain("<ConfigVersion>1</ConfigVersion>", written);
    }

    [Fact]
    public void MissingOrBrokenFilesLoadEmpty()
    {
        // With no files in the folder, each Load returns an empty table instead of throwing.
        Assert.Equal(0, DriverConfigXml.LoadConnectionsXml().Count);
        Assert.Equal(0, DriverConfigXml.LoadHardwareXml().Count);
        Assert.Equal(0, DriverConfigXml.LoadForwardsXml().Count);
        Assert.Equal(0, DriverConfigXml.LoadFileDriverXml().Count);
        Assert.Equal(0, DriverConfigXml.LoadActiveSyncDirsXml().Count);

        foreach (var name in new[] { DriverConfigXml.ConnectionsXml, DriverConfigXml.HardwareXml, DriverConfigXml.ActiveSyncDirsXml })
        {
            File.WriteAllText(Path.Combine(dir, name), "<broken");
        }
        // Unreadable XML makes LoadConnectionsXml throw XmlException, while each TryLoad variant
        // returns an empty table.
        Assert.Throws<System.Xml.XmlException>(() => DriverConfigXml.LoadConnectionsXml());
        Assert.Equal(0, DriverConfigXml.TryLoadConnectionsXml().Count);
        Assert.Equal(0, DriverConfigXml.TryLoadHardwareXml().Count);
        Assert.Equal(0, DriverConfigXml.TryLoadActiveSyncDirsXml().Count);
    }

    [Fact]
    public void OldHardwareGuidsAreReplacedAndLegacyCodesMapped()
    {
        // Rows stored under this ID get a new one on load, while the freshly made ID is kept.
        var oldUvv = new Guid("{2C3FBB85-B86C-42ca-A032-E5FB63FD0535}");
        var kept = Guid.NewGuid();
        var dt = DriverConfigXml.LoadHardwareXml();
        dt.AddDbStdHardwareManagerRow(oldUvv, 1, "0x300", "", false, "", "", false, "", "", "");
        dt.AddDbStdHardwareManagerRow(kept, 2, "", "smtp", false, "", "", false, "", "", "");
        DriverConfigXml.SaveHardwareXml(dt);

        var loaded = DriverConfigXml.TryLoadHardwareXml();
        Assert.NotEqual(oldUvv, loaded[0].HardwareID);
        Assert.Equal(kept, loaded[1].HardwareID);
        Assert.Equal((int)StdHardwareType.UvvPci, loaded[0].HardwareConnection);
        Assert.Equal((int)StdHardwareType.SerialExtP07Backup, loaded[1].HardwareConnection);
        // A second plain Load sees the same new ID, so TryLoadHardwareXml saved the replacement
        // rather than making a new one on each load.
        Assert.Equal(loaded[0].HardwareID, DriverConfigXml.LoadHardwareXml()[0].HardwareID);
    }

    [Fact]
    public void ForwardsFileDriversAndActiveSyncDirsRoundTrip()
    {
        var forwards = DriverConfigXml.LoadForwardsXml();
        forwards.AddDbForwardManagerRow((int)ForwardConnectionTypes.MailForward);
        DriverConfigXml.SaveForwardXml(forwards);
        var files = DriverConfigXml.LoadFileDriverXml();
        files.AddDbFileManagerRow((int)FileDriverTypes.BtrImportFileWatcherDriver, dir);
        DriverConfigXml.SaveFileDriverXml(files);
        var dirs = DriverConfigXml.LoadActiveSyncDirsXml();
        dirs.AddDbActiveSyncDirsRow(dir);
        DriverConfigXml.SaveActiveSyncDirXml(dirs);

        // Each table is read back through a fresh Load, so these values come from the saved files.
        Assert.Equal((int)ForwardConnectionTypes.MailForward, DriverConfigXml.LoadForwardsXml()[0].HardwareConnection);
        Assert.Equal(dir, DriverConfigXml.LoadFileDriverXml()[0].HardwareAddress);
        Assert.Equal(dir, DriverConfigXml.TryLoadActiveSyncDirsXml()[0].ActiveSyncDir);
    }

    private static void ForgetPlugAndPlayConfigFilename()
    {
        // Clearing the private static cache makes the next PlugAndPlayConfigFilename read choose
        // and create its file again; without it, a path from an earlier test would be reused.
        typeof(DriverConfigXml).GetField("plugAndPlayConfigFilename", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    [Fact]
    public void PlugAndPlayFileIsMadeInConfigDir()
    {
        ForgetPlugAndPlayConfigFilename();
        // With the cache empty, reading the property creates the file in ConfigDir and returns its
        // path.
        var filename = DriverConfigXml.PlugAndPlayConfigFilename;
        Assert.Equal(Path.Combine(dir, DriverConfigXml.PlugAndPlayXml), filename);
        Assert.True(File.Exists(filename));

        PlugAndPlayRoundTrips();
    }

    private static void PlugAndPlayRoundTrips()
    {
        // Saves a row to whichever path the property chose and reads it back, showing that
        // location is writable.
        var dt = DriverConfigXml.LoadPlugAndPlayXml();
        dt.AddDbPlugAndPlayManagerRow(1, "COM3");
        DriverConfigXml.SavePlugAndPlayXml(dt);
        Assert.Equal("COM3", DriverConfigXml.LoadPlugAndPlayXml()[0].HardwareAddress);
    }

    [Fact]
    public void PlugAndPlayFallsBackToUserFolderWhenAccessIsDenied()
    {
        // A folder in the file's place can't be written: access is denied, even to root.
        Directory.CreateDirectory(Path.Combine(dir, DriverConfigXml.PlugAndPlayXml));
        // The cache is cleared after the folder is made, so the property tries the blocked path
        // afresh.
        ForgetPlugAndPlayConfigFilename();
        // Mono's user folder follows XDG_CONFIG_HOME: the fallback lands in the test's own, empty folder.
        var home = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // Changes the user folder for this process only; finally restores it so later tests see
        // the old value.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        try
        {
            // The fallback is the product key folder inside the user folder, followed by the file
            // name.
            Assert.Equal(Path.Combine(dir, Branding.LANNEZO_Key, DriverConfigXml.PlugAndPlayXml), DriverConfigXml.PlugAndPlayConfigFilename);
            PlugAndPlayRoundTrips();
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            // Clearing the cache again stops later tests from inheriting the fallback path.
            ForgetPlugAndPlayConfigFilename();
        }
    }

    internal static string Translation(string name)
    {
        // The translation type and its properties are non-public, so reflection reads them; a
        // misspelt name makes GetProperty return null and the call throw.
        var translation = typeof(DriverConfigXml).Assembly.GetType("SolreVik.SolreVikCommonTranslation");
        return (string)translation.GetProperty(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }

    internal static DataSetDriverConfig.DbOrderManagerRow Connection(HardwareConnectionTypes type, string address, string config, string returnAddress = "")
    {
        // The row belongs to a freshly loaded table that is never saved, so checks run against it
        // without touching disk; its conditions are zero and ConfigVersion is 2.
        return DriverConfigXml.LoadConnectionsXml().AddDbOrderManagerRow((int)type, address, config, returnAddress, 0, 0, 0, 2);
    }

    [Theory]
    [InlineData(HardwareConnectionTypes.UvvIp, "", "", "", "NoHardwareAddress")]
    [InlineData(HardwareConnectionTypes.OKProIp, "okpro", "", "", "DriverNeedsSoftwareModul")]
    [InlineData(HardwareConnectionTypes.UvvSerial, "COM1", "", "", "DriverNeedsSoftwareModul")]
    [InlineData(HardwareConnectionTypes.UvvSerial, "", "", "", "NoHardwareAddress")]
    [InlineData(HardwareConnectionTypes.UvvSerial, "host", "Network", "", "InvalidIPHost")]
    [InlineData(HardwareConnectionTypes.UvvSerial, " :4001", "Network", "", "NoIPHost")]
    [InlineData(HardwareConnectionTypes.UvvSerial, "host:4001", "Network", "", "DriverNeedsSoftwareModul")]
    [InlineData(HardwareConnectionTypes.OKProSerial, "0.0.0.0", "wlan", "", "NoAccessPoint")]
    [InlineData(HardwareConnectionTypes.OKProSerial, "accesspoint", "wlan", "host:0", "NoResponsePort")]
    [InlineData(HardwareConnectionTypes.OKProSerial, "accesspoint", "wlan", "host:4002", "DriverNeedsSoftwareModul")]
    [InlineData(HardwareConnectionTypes.OKProSerial, "", "stick", "", "DriverNeedsSoftwareModul")]
    [InlineData(HardwareConnectionTypes.OKProModular, "", "{\"UseBluetooth\":false,\"UseWLAN\":false}", "", "NoConnectionType")]
    [InlineData(HardwareConnectionTypes.OKProModular, "", "{\"UseWLAN\":true,\"AddressWLAN\":\" \"}", "", "NoWlanNetwork")]
    [InlineData(HardwareConnectionTypes.OKProModular, "", "{\"UseBluetooth\":true}", "", "DriverNeedsSoftwareModul")]
    public void HardwareConnectionIsChecked(HardwareConnectionTypes type, string address, string config, string returnAddress, string expected)
    {
        var text = Translation(expected);
        Assert.Equal(text, DriverConfigXml.IsHardwareConnectionValid(Connection(type, address, config, returnAddress), 0));
    }

    [Fact]
    public void UnlicensedForwardIsRefused()
    {
        var row = DriverConfigXml.LoadForwardsXml().AddDbForwardManagerRow((int)ForwardConnectionTypes.FileForward);
        // With 0 as second argument, even a file forward is refused.
        Assert.False(DriverConfigXml.IsForwardConnectionValid(row, 0));
    }

    [Fact]
    public void FileDriverNeedsItsFolderAndWithOpenDatabaseItsLicence()
    {
        var files = DriverConfigXml.LoadFileDriverXml();
        var autoSums = new LannezoAutoSums();
        // With the database closed, each driver type is valid as long as its folder exists. With
        // it open, each is refused, because no module of this LannezoAutoSums reports Valid.
        foreach (FileDriverTypes type in Enum.GetValues(typeof(FileDriverTypes)))
        {
            var row = files.AddDbFileManagerRow((int)type, dir);
            Assert.True(DriverConfigXml.IsFileDriverValid(row, autoSums, false));
            Assert.False(DriverConfigXml.IsFileDriverValid(row, autoSums, true));
        }
        // A folder that does not exist fails even with the database closed, and type 0, which
        // FileDriverTypes does not define, fails too.
        Assert.False(DriverConfigXml.IsFileDriverValid(files.AddDbFileManagerRow((int)FileDriverTypes.UserImportFileWatcherDriver, Path.Combine(dir, "missing")), autoSums, false));
        Assert.False(DriverConfigXml.IsFileDriverValid(files.AddDbFileManagerRow(0, dir), autoSums, false));
    }

    [Fact]
    public void StandardHardwareNeedsAddressOrMailSettingsAndWithOpenDatabaseItsLicence()
    {
        var dt = DriverConfigXml.LoadHardwareXml();
        // A PCI row needs its address; with the database open, it also needs its type in
        // ValidStdHardwares, which is 0 here.
        var pci = dt.AddDbStdHardwareManagerRow(Guid.NewGuid(), (int)StdHardwareType.UvvPci, "0x300", "", false, "", "", false, "", "", "");
        // Builds a backup row with the fourth field set; only the authentication flag with its
        // user and the POP3 flag with its server vary.
        Func<bool, string, bool, string, DataSetDriverConfig.DbStdHardwareManagerRow> mail = (auth, user, pop3, pop3Server) =>
            dt.AddDbStdHardwareManagerRow(Guid.NewGuid(), (int)StdHardwareType.SerialExtP07Backup, "", "smtp", auth, user, "secret", pop3, pop3Server, "user", "secret");
        var closed = new LannezoAutoSums();
        var open = new LannezoAutoSums() { IsDatabaseOpen = true };

        Assert.True(DriverConfigXml.IsStandardHardwareValid(pci, closed));
        Assert.False(DriverConfigXml.IsStandardHardwareValid(pci, open));
        Assert.False(DriverConfigXml.IsStandardHardwareValid(dt.AddDbStdHardwareManagerRow(Guid.NewGuid(), (int)StdHardwareType.UvvPci, "", "", false, "", "", false, "", "", ""), closed));
        // Authentication needs a user name and POP3 needs a server; either one left blank makes
        // the row not valid.
        Assert.True(DriverConfigXml.IsStandardHardwareValid(mail(true, "user", true, "pop3"), closed));
        Assert.False(DriverConfigXml.IsStandardHardwareValid(mail(true, "", false, ""), closed));
        Assert.False(DriverConfigXml.IsStandardHardwareValid(mail(false, "", true, ""), closed));
    }
}
