/*
 * Wraps an address-family choice of any, IPv4 or IPv6. It exposes the enum name as Address and a
 * translated automatic-address label through ToString; any value outside the three known members
 * gives an empty label.
 */
namespace SolreVik
{
    public class IPAddressX
    {
        public enum IPAddressXTypes
        {
            Any = 0,
            Ipv4 = 4,
            Ipv6 = 6,
        }

        public IPAddressXTypes IpAddressType { get; private set; }

        public IPAddressX(IPAddressXTypes ipAddressType)
        {
            this.IpAddressType = ipAddressType;
        }

        /// <summary>
        /// Returns the enum name, such as Any, rather than a real address; ModularProDriverConfig
        /// uses it as its default WLAN address.
        /// </summary>
        public string Address
        {
            get
            {
                return this.IpAddressType.ToString();
            }
        }

        public override string ToString()
        {
            switch (IpAddressType)
            {
                case IPAddressXTypes.Any:
                    return SolreVikCommonTranslation.AutoIPv4IPv6;
                case IPAddressXTypes.Ipv4:
                    return SolreVikCommonTranslation.AutoIPv4;
                case IPAddressXTypes.Ipv6:
                    return SolreVikCommonTranslation.AutoIPv6;
                default:
                    return "";
            }
        }
    }
}
