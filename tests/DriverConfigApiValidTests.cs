/*
 * Checks the API firewall validation against scripted netsh output. URL reservations and the SSL
 * binding are written to files in a temporary folder named by NETSH_STATE, and the certificate
 * file is copied into ConfigDirApi. Each check clears the library's netsh cache first, so it sees
 * the files as the test last wrote them. The fixture's setup is the accepted one; each test
 * changes one part and expects the matching message, or null.
 */
using System;
using System.IO;
using SolreVik;
using Xunit;

// Runs the netsh stand-in of stubs/, which the test command puts first on PATH.
public class DriverConfigApiValidTests : IDisposable
{
    private const string Thumbprint = "0E9C67963460D520C93DDCA3B0849135FDC36395";
    // API port 5100, legacy port 8080 (supported), legacy SSL port 8081, certificate HOST, next ports 8080 and 8081, machine HOST.
    private const string Config = "5100,8080,1,8081,HOST,8080,8081,,,,,HOST";
    // The reservations that Config asks for: the API on the legacy SSL port, and the legacy port.
    private const string Reservations = "https://+:8081/mobileeasykey/ \\Everyone\nhttps://+:8080/ Everyone";

    /// <summary>
    /// Each instance gets its own folder, used both as ConfigDir and as netsh state.
    /// </summary>
    private readonly string state = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    /// <summary>
    /// The certificate lives in the shared ConfigDirApi, not in the temporary folder, so Dispose
    /// has to delete it by name.
    /// </summary>
    private readonly string certificate = Path.Combine(DriverConfigXml.ConfigDirApi, "MobileEasyKeyApi.cer");
    private readonly string noCertificate = Path.Combine(DriverConfigXml.ConfigDirApi, "no.cer");

    public DriverConfigApiValidTests()
    {
        Directory.CreateDirectory(state);
        DriverConfigXml.ConfigDir = state;
        // Points the netsh run by the checks at this folder's urlacl and sslcert files.
        Environment.SetEnvironmentVariable("NETSH_STATE", state);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MobileEasyKeyApi.cer"), certificate, true);
        // The binding carries the thumbprint in lowercase and the setup still passes, so
        // thumbprints are compared without regard to case.
        Netsh(Reservations, "0.0.0.0:8081 " + Thumbprint.ToLower());
    }

    public void Dispose()
    {
        File.Delete(certificate);
        File.Delete(noCertificate);
        Directory.Delete(state, true);
    }

    private void Netsh(string urlacl, string sslcert)
    {
        // One entry per line, newline ended; each call replaces both lists whole.
        File.WriteAllText(Path.Combine(state, "urlacl"), urlacl + "\n");
        File.WriteAllText(Path.Combine(state, "sslcert"), sslcert + "\n");
    }

    private static string Check(string config)
    {
        // Without ForceReload, a cached netsh answer from an earlier call would hide the files
        // just written.
        DriverConfigApiValid.ForceReload();
        return DriverConfigApiValid.IsApiFirewallOk(DriverConfigXmlTests.Connection(HardwareConnectionTypes.UvvApi, "", config));
    }

    [Fact]
    public void ApiSetupIsAccepted()
    {
        Assert.Null(Check(Config));
        var row = DriverConfigXmlTests.Connection(HardwareConnectionTypes.UvvApi, "", Config);
        // A passing firewall check does not make the row valid: IsHardwareConnectionValid still
        // asks for the software module.
        Assert.Equal(DriverConfigXmlTests.Translation("DriverNeedsSoftwareModul"), DriverConfigXml.IsHardwareConnectionValid(row, 0));
    }

    [Theory]
    [InlineData("5100,5100,1,8081,HOST,8080,8081,,,,,HOST", "DuplicatePorts")]
    [InlineData("5100,8100,0,8081,HOST,8080,8081,,,,,HOST", null)]
    [InlineData("5100,8080,1,5100,HOST,8080,5100,,,,,HOST", "DuplicatePorts")]
    [InlineData("5100,8080,1,8081,HOST,8080,8081,,,,5100,HOST", "DuplicatePorts")]
    [InlineData("5100,8080,1,8081,HOST,8080,8082,,,,,HOST", "APIPortChanged")]
    [InlineData("5100,8080,1,8081,HOST,8079,8081,,,,,HOST", "LegacyAPIPortChnged")]
    [InlineData("5100,8080,0,8081,HOST,8079,8081,,,,,HOST", null)]
    public void PortsAreChecked(string config, string expected)
    {
        Assert.Equal(expected == null ? null : DriverConfigXmlTests.Translation(expected), Check(config));
    }

    [Fact]
    public void CertificateMustNameTheMachine()
    {
        // The certificate and machine names (fifth and last fields) must agree, ignoring case:
        // host against OTHER fails and host against HOST passes.
        Assert.Equal(string.Format(DriverConfigXmlTests.Translation("CertificateNameError"), "host", "OTHER"), Check("5100,8080,1,8081,host,8080,8081,,,,,OTHER"));
        Assert.Null(Check("5100,8080,1,8081,host,8080,8081,,,,,HOST"));
        File.Delete(certificate);
        // Once the certificate file is gone, NoCertificate comes back with the machine name filled
        // in twice, and no SSL binding is reported for 8081.
        Assert.Equal(string.Format(DriverConfigXmlTests.Translation("NoCertificate"), "HOST", "HOST"), Check(Config));
        Assert.False(DriverConfigApiValid.SearchNetshReadSslCert(8081));
        File.WriteAllText(noCertificate, "");
        Netsh(Reservations, "");
        // An empty no.cer with no binding at all is accepted.
        Assert.Null(Check(Config));
    }

    [Theory]
    [InlineData("https://+:8081/mobileeasykey/ \\Users\nhttps://+:8080/ Everyone", "0.0.0.0:8081 " + Thumbprint)]
    [InlineData("https://+:8081/mobileeasykey/ Everyone\nhttps://+:8080/ BUILTIN\\Users", "0.0.0.0:8081 " + Thumbprint)]
    [InlineData("https://+:8080/ Everyone", "0.0.0.0:8081 " + Thumbprint)]
    [InlineData("https://+:8081/mobileeasykey/ Everyone", "0.0.0.0:8081 " + Thumbprint)]
    [InlineData("https://+:8081/mobileeasykey/ Everyone\nhttps://+:8080/ Everyone", "0.0.0.0:8080 " + Thumbprint)]
    [InlineData("https://+:8081/mobileeasykey/ Everyone\nhttps://+:8080/ Everyone", "0.0.0.0:8081 0000000000000000000000000000000000000000")]
    public void ReservationsAndBindingAreChecked(string urlacl, string sslcert)
    {
        Netsh(urlacl, sslcert);
        Assert.Equal(DriverConfigXmlTests.Translation("FirewallConfigNeeded"), Check(Config));
    }
}
