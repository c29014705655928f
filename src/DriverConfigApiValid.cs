/*
 * Checks whether the API listener settings stored in a row's comma-separated HardwareConfig field
 * are consistent and applied on this Windows machine, and returns null when they are or a
 * translated message for the first problem found. IsApiFirewallOk parses the ports, rejects
 * duplicates, checks the certificate file and its name, and compares the saved next ports with the
 * active ones. It then asks SearchNetshReadUrlacl and SearchNetshReadSslCert whether the netsh
 * HTTP URL reservations and the SSL binding exist. Both helpers cache netsh output in static
 * fields for five seconds, and ForceReload clears that cache.
 */
using System;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace SolreVik
{
    public static class DriverConfigApiValid
    {
        /// <summary>
        /// Setting both timestamps to tick zero makes the next call to each search method run netsh
        /// again instead of reusing output cached within the five-second window.
        /// </summary>
        public static void ForceReload()
        {
            lastUrlaclCheck = new DateTime(0);
            lastSslcertCheck = new DateTime(0);
        }

        /// <summary>
        /// The checks run in a fixed order: duplicate ports, certificate, saved-port mismatch, URL
        /// reservations, SSL binding. Only the earliest failure is reported, and null means all
        /// passed.
        /// </summary>
        public static string IsApiFirewallOk(DataSetDriverConfig.DbOrderManagerRow row)
        {
            // Fields are positional: 0 API port, 1 legacy port, 2 legacy flag, 3 legacy SSL port,
            // 4 certificate name, 5 next legacy port, 6 next port, 10 SSL port, 11 machine name.
            // Indices 7 to 9 are not read here. For example, "5100,8080,1,8081,HOST,8080,8081"
            // leaves SslPort at 8100.
            string[] portstr = row.HardwareConfig.Split(',');

            int ApiPort = 5100;
            int SslPort = 8100;
            int legacyApiPort = 8080;
            int legacyApiSupport = 1;
            int legacySslPort = 8081;
            string SSLCertificateName = "";
            int nextLegacyPort = 0;
            int nextPort = 0;

            // Split always returns at least one element, so index 0 exists. A failed TryParse
            // writes 0 to its out variable, which is why each default is assigned again. Fields
            // beyond the array keep their initial values.
            if (!int.TryParse(portstr[0], out ApiPort)) ApiPort = 5100;
            if ((portstr.Length > 1) && !int.TryParse(portstr[1], out legacyApiPort)) legacyApiPort = 8080;
            if ((portstr.Length > 2) && !int.TryParse(portstr[2], out legacyApiSupport)) legacyApiSupport = 1;
            if ((portstr.Length > 3) && !int.TryParse(portstr[3], out legacySslPort)) legacySslPort = 8081;
            if (portstr.Length > 4) SSLCertificateName = portstr[4];
            if ((portstr.Length > 5) && !int.TryParse(portstr[5], out nextLegacyPort)) nextLegacyPort = 0;
            if ((portstr.Length > 6) && !int.TryParse(portstr[6], out nextPort)) nextPort = 0;
            if ((portstr.Length > 10) && !int.TryParse(portstr[10], out SslPort)) SslPort = 8100;

            string machinename = Environment.MachineName;
            // A blank entry at index 11 keeps the local machine name.
            if ((portstr.Length > 11) && (!string.IsNullOrWhiteSpace(portstr[11]))) machinename = portstr[11];

            // The legacy port takes part in the duplicate check only when the legacy flag is
            // exactly 1.
            if (legacyApiSupport == 1)
            {
                if ((legacyApiPort == legacySslPort) || (legacyApiPort == SslPort) || (legacyApiPort == ApiPort))
                {
                    return SolreVikCommonTranslation.DuplicatePorts;
                }
            }
            if ((legacySslPort == SslPort) || (legacySslPort == ApiPort))
            {
                return SolreVikCommonTranslation.DuplicatePorts;
            }
            if (SslPort == ApiPort)
            {
                return SolreVikCommonTranslation.DuplicatePorts;
            }

            // If no.cer exists, the certificate checks are skipped. Otherwise MobileEasyKeyApi.cer
            // must exist, and the configured certificate name must equal the machine name,
            // ignoring case.
            if (!File.Exists(Path.Combine(DriverConfigXml.ConfigDirApi,"no.cer")))
            {
                if (File.Exists(Path.Combine(DriverConfigXml.ConfigDirApi, "MobileEasyKeyApi.cer")))
                {
                    if (machinename.ToUpper() != SSLCertificateName.ToUpper())
                    {
                        return string.Format(SolreVikCommonTranslation.CertificateNameError, SSLCertificateName, machinename);
                    }
                }
                else
                {
                    return string.Format(SolreVikCommonTranslation.NoCertificate, SSLCertificateName, machinename);
                }
            }

            // A stored next port that differs from the active legacy SSL port is reported before
            // any netsh query runs.
            if (nextPort != legacySslPort)
            {
                return SolreVikCommonTranslation.APIPortChanged;
            }

            if ((legacyApiSupport == 1) && (nextLegacyPort != legacyApiPort))
            {
                return SolreVikCommonTranslation.LegacyAPIPortChnged;
            }

            bool NeedFirewallApi = false;
            bool NeedFirewallLegacy = false;
            // Both flags start false, so both reservation checks run. The API reservation is
            // looked up on legacySslPort. Passing null for the legacy port skips its check when
            // legacy support is off.
            SearchNetshReadUrlacl(legacySslPort, ref NeedFirewallApi, (legacyApiSupport == 1) ? legacyApiPort : (int?)null, ref NeedFirewallLegacy);
            if (NeedFirewallApi || NeedFirewallLegacy)
            {
                return SolreVikCommonTranslation.FirewallConfigNeeded;
            }

            // The SSL binding is checked on the same port as the API reservation.
            if (!SearchNetshReadSslCert(legacySslPort)) return SolreVikCommonTranslation.FirewallConfigNeeded;
            return null;
        }

        private static DateTime lastUrlaclCheck = new DateTime(0);
        private static string urlacls = "";

        /// <summary>
        /// Resolves the localized account name of the World SID once, lowercases it, and caches it
        /// in _everyone for later comparisons with netsh output.
        /// </summary>
        private static string everyone
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_everyone))
                {
                    _everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount)).ToString().ToLower();
                }
                return _everyone;
            }
        }

        private static string _everyone = null;

        /// <summary>
        /// The ref flags are also inputs: a flag that is already true skips its check, and checks
        /// only ever set flags to true, never back to false. Output of "netsh http show urlacl" is
        /// kept in urlacls and shared by all calls.
        /// </summary>
        public static void SearchNetshReadUrlacl(int apiPort, ref bool NeedFirewallApi, int? legacyApiPort, ref bool NeedFirewallLegacy)
        {

            // The query reruns only when more than five seconds have passed since the last one.
            if (lastUrlaclCheck.AddSeconds(5) < DateTime.Now)
            {
                lastUrlaclCheck = DateTime.Now;
                Process p1 = new Process();
                p1.StartInfo.FileName = "netsh.exe";
                p1.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
                p1.StartInfo.CreateNoWindow = true;
                p1.StartInfo.Arguments = "http show urlacl";
                p1.StartInfo.RedirectStandardOutput = true;
                p1.StartInfo.UseShellExecute = false;
                p1.Start();
                // Standard output is read to the end before WaitForExit, so a full redirected pipe
                // cannot stall the child process.
                urlacls = p1.StandardOutput.ReadToEnd();
                p1.WaitForExit();
                p1.Dispose();
            }

            Regex trimmer = new Regex("(\\r\\n|\\r|\\n)");
            if (!NeedFirewallApi)
            {
                Regex regex = new Regex(@"\:\s*https\:\/\/\+\:"+apiPort.ToString()+@"\/mobileeasykey\/\s*(\r\n|\r|\n)");
                Match match = regex.Match(urlacls);
                if (match.Success)
                {
                    int idx = match.Index + match.Length;
                    try
                    {
                        var after = trimmer.Match(urlacls, idx);
                        // The text between the end of the match and the next line break is the
                        // following line. It is split on colons, and the second part, trimmed and
                        // lowercased, is taken as the user. If the parse throws, the flag is left
                        // unchanged.
                        string acl = urlacls.Substring(idx, after.Index - idx).Split(':')[1].Trim().ToLower();
                        // The user is accepted with or without a leading backslash; a missing
                        // reservation sets the flag too.
                        if ((acl != everyone) && (acl != "\\"+everyone))
                        {
                            NeedFirewallApi = true;
                        }
                    }
                    catch { }
                }
                else NeedFirewallApi = true;
            }

            if ((legacyApiPort != null) && (!NeedFirewallLegacy))
            {
                Regex regex = new Regex(@"\:\s*https\:\/\/\+\:" + legacyApiPort.Value.ToString() + @"\/\s*(\r\n|\r|\n)");
                Match match = regex.Match(urlacls);
                if (match.Success)
                {
                    int idx = match.Index + match.Length;
                    try
                    {
                        var after = trimmer.Match(urlacls, idx);
                        string acl = urlacls.Substring(idx, after.Index - idx).Split(':')[1].Trim().ToLower();
                        if ((acl != everyone) && (acl != "\\"+everyone))
                        {
                            NeedFirewallLegacy = true;
                        }
                    }
                    catch { }
                }
                else NeedFirewallLegacy = true;
            }

        }



        private static DateTime lastSslcertCheck = new DateTime(0);
        private static string sslcerts = "";

        public static bool SearchNetshReadSslCert(int apiPort)
        {
            if (File.Exists(Path.Combine(DriverConfigXml.ConfigDirApi, "no.cer"))) return true;
            string cert;
            if (File.Exists(Path.Combine(DriverConfigXml.ConfigDirApi, "MobileEasyKeyApi.cer")))
            {
                cert = Path.Combine(DriverConfigXml.ConfigDirApi, "MobileEasyKeyApi.cer");
            }
            else
            {
                return false;
            }
            
            // Output of "netsh http show sslcert" is cached in sslcerts, using the same
            // five-second rule as urlacls.
            if (lastSslcertCheck.AddSeconds(5) < DateTime.Now)
            {
                lastSslcertCheck = DateTime.Now;
                Process p1 = new Process();
                p1.StartInfo.FileName = "netsh.exe";
                p1.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
                p1.StartInfo.CreateNoWindow = true;
                p1.StartInfo.Arguments = "http show sslcert";
                p1.StartInfo.RedirectStandardOutput = true;
                p1.StartInfo.UseShellExecute = false;
                p1.Start();
                sslcerts = p1.StandardOutput.ReadToEnd();
                p1.WaitForExit();
                p1.Dispose();
            }
 
            X509Certificate2 certificate;
            // The whole certificate file is read into memory to build the X509Certificate2 whose
            // thumbprint is compared below.
            using (FileStream stream = new FileStream(cert, FileMode.Open, FileAccess.Read))
            {
                int filesize = (int)stream.Length;
                byte[] filebytes = new byte[filesize];
                filesize = stream.Read(filebytes, 0, filesize);
                certificate = new X509Certificate2(filebytes);
            }

            // The search requires a CRLF right after the port. The next line is expected to hold a
            // value after a colon, which is lowercased and compared with the lowercased
            // thumbprint.
            string matchstr = ": 0.0.0.0:"+apiPort.ToString()+"\r\n";
            int id = sslcerts.IndexOf(matchstr);
            if (id < 0) return false;
            id += matchstr.Length;
            try
            {
                int idEnd = sslcerts.IndexOf("\r\n", id);
                string hash = sslcerts.Substring(id, idEnd-id).Trim().Split(':')[1].Trim().ToLower();

                if (hash != certificate.Thumbprint.ToLower()) return false;
            }
            catch { }
            return true;
        }

    }
}
