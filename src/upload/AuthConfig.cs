/*
 * Defines an OpenAuth registration method whose empty body registers no providers.
 */
using Microsoft.AspNet.Membership.OpenAuth;
using System.Web;

namespace upload
{
    internal static class AuthConfig
    {
        public static void RegisterOpenAuth()
        {
        }
    }
}
