/*
 * Holds the Bluetooth, WLAN, time-source and debug settings of a modular driver and round-trips
 * them as JSON through System.Text.Json. Deserialize never throws: text that fails to parse yields
 * a default set with Bluetooth and WLAN both enabled and WLAN port 6500. Postfix derives a short
 * label from the two connection flags.
 */
using System.Text.Json;

namespace SolreVik
{
    public class ModularProDriverConfig
    {
        public bool UseBluetooth { get; set; } = false;

        public bool UseWLAN { get; set; } = false;

        public string AddressWLAN { get; set; }

        public int PortWLAN { get; set; } = 0;

        public int TimeSource { get; set; } = 0;

        public string NtpServer { get; set; }

        public bool UseDebugMode { get; set; } = false;
        public string DebugModeDir { get; set; }
        public int DebugModeMaxFiles { get; set; } = 0;

        /// <summary>
        /// Example: Bluetooth only gives Bluetooth, both flags give Bluetooth+WLAN, and neither
        /// flag gives an empty string.
        /// </summary>
        public string Postfix
        {
            get
            {
                if (UseBluetooth && UseWLAN)
                {
                    return "Bluetooth+WLAN";
                }
                else if (UseBluetooth)
                {
                    return "Bluetooth";
                }
                else if (UseWLAN)
                {
                    return "WLAN";
                }
                return "";
            }
        }

        public string ToJson()
        {
            return JsonSerializer.Serialize(this);
        }

        /// <summary>
        /// Any exception from parsing, including the one for null input, is caught and replaced by
        /// the fallback settings below rather than passed on to the caller.
        /// </summary>
        public static ModularProDriverConfig Deserialize(string json)
        {
            try
            {
                return JsonSerializer.Deserialize<ModularProDriverConfig>(json);
            }
            catch
            {
                return new ModularProDriverConfig()
                {
                    UseBluetooth = true,
                    UseWLAN = true,
                    AddressWLAN = new IPAddressX(IPAddressX.IPAddressXTypes.Any).Address,
                    PortWLAN = 6500,
                    UseDebugMode = false,
                    DebugModeDir = "",
                    DebugModeMaxFiles = 1000,
                };
            }
        }
    }
}
