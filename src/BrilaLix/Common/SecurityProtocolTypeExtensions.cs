using System.Net;

namespace BrilaLix.Common
{
    public static class SecurityProtocolTypeExtensions
    {
        /// <summary>
        /// Turns TLS 1.2 on for every later web request, keeping what is already allowed.
        /// </summary>
        public static void SetSecurityProtocol()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
    }
}
