/*
 * Tests the settings classes the drivers read: the FileDriverBtrImportConfig text, parsed one
 * value per line in fixed order, the modular OKPro JSON, and the address family choice with its
 * display text.
 */
using SolreVik;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void BtrImportConfigIsReadLineByLine()
    {
        // Line order: separator, quote, date format, ID type, extra field, headline flag, ID
        // number and name, date flag, then number and name for date, Btr and Eff, then a move flag
        // and folder for not imported and for imported files. Since x is not a number, numDateCol
        // keeps its default 2.
        var config = new FileDriverBtrImportConfig("1\n2\n3\n4\nextra\n0\n5\nID\n0\nx\nDay\n7\nOn\n8\nUse\n1\nbad\n1\ndone");
        Assert.False(config.IsNew);
        Assert.True(config.IsValid);
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 2, 7, 8 }, new[] { config.cmbSeparator, config.cmbQuoteSign, config.cmbDateFormat, config.cmbIdentificationType, config.numIDCol, config.numDateCol, config.numBtrCol, config.numEffCol });
        Assert.Equal(new[] { "extra", "ID", "Day", "On", "Use", "bad", "done" }, new[] { config.txtExtraField, config.txtIDColName, config.txtDateColName, config.txtBtrColName, config.txtEffColName, config.txtNotImportedMove, config.txtImportedMove });
        // A flag line of 1 chooses move, and 0 chooses delete.
        Assert.Equal(new[] { false, false, true, false, true, false }, new[] { config.chkHeadlines, config.chkDate, config.optNotImportedMove, config.optNotImportedDelete, config.optImportedMove, config.optImportedDelete });

        var blankNames = new FileDriverBtrImportConfig("0\n0\n0\n3\n\n1\n1\n\n1\n2\n\n3\n\n4\n\n0\n\n0\n");
        // Blank name lines take the default names; this text counts as new and not valid.
        Assert.True(blankNames.IsNew);
        Assert.False(blankNames.IsValid);
        Assert.Equal("Modulname", blankNames.txtIDColName);
        Assert.Equal("Importiert", blankNames.txtImportedMove);
    }

    [Fact]
    public void ShortBtrImportConfigGetsDefaults()
    {
        // With only two lines nothing is read: cmbSeparator stays 0 although the first line says
        // 1, and every field keeps its default.
        var config = new FileDriverBtrImportConfig("1\n2");
        Assert.True(config.IsNew);
        Assert.True(config.IsValid);
        Assert.Equal(0, config.cmbSeparator);
        Assert.Equal(new[] { 1, 2, 3, 4 }, new[] { config.numIDCol, config.numDateCol, config.numBtrCol, config.numEffCol });
        Assert.Equal(new[] { "Modulname", "Datum", "Einschaltstunden", "Nutzungsstunden", "Fehler", "Importiert" }, new[] { config.txtIDColName, config.txtDateColName, config.txtBtrColName, config.txtEffColName, config.txtNotImportedMove, config.txtImportedMove });
    }

    [Fact]
    public void ModularProConfigRoundTripsAsJson()
    {
        var config = new ModularProDriverConfig() { UseWLAN = true, AddressWLAN = "accesspoint", PortWLAN = 6501, NtpServer = "ntp", DebugModeMaxFiles = 9 };
        // Serialising, reading back and serialising again gives the same JSON, so every field set
        // above survives.
        var loaded = ModularProDriverConfig.Deserialize(config.ToJson());
        Assert.Equal(config.ToJson(), loaded.ToJson());
        // Postfix names the enabled links, and only WLAN is on here.
        Assert.Equal("WLAN", loaded.Postfix);
    }

    [Fact]
    public void BadModularProJsonGivesDefaults()
    {
        // Unparsable JSON gives both links on, with default address, port and file limit, unlike
        // the constructor, whose Postfix is empty.
        var config = ModularProDriverConfig.Deserialize("not json");
        Assert.Equal("Bluetooth+WLAN", config.Postfix);
        Assert.Equal("Any", config.AddressWLAN);
        Assert.Equal(6500, config.PortWLAN);
        Assert.Equal(1000, config.DebugModeMaxFiles);
        Assert.Equal("Bluetooth", ModularProDriverConfig.Deserialize("{\"UseBluetooth\":true}").Postfix);
        Assert.Equal("", new ModularProDriverConfig().Postfix);
    }

    [Fact]
    public void AddressFamilyHasNameAndText()
    {
        // Address gives the member's name, and ToString gives its display text.
        Assert.Equal("Ipv6", new IPAddressX(IPAddressX.IPAddressXTypes.Ipv6).Address);
        Assert.Equal("Automatisch (IPv4 und IPv6)", new IPAddressX(IPAddressX.IPAddressXTypes.Any).ToString());
        Assert.Equal("Automatisch (IPv4)", new IPAddressX(IPAddressX.IPAddressXTypes.Ipv4).ToString());
        Assert.Equal("Automatisch (IPv6)", new IPAddressX(IPAddressX.IPAddressXTypes.Ipv6).ToString());
    }
}
