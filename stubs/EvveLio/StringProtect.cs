// Stand-in for the vendor library's string protection (outside code, not served). It hands on to
// the framework's data protection for the current user, with the salt as extra entropy.
using System;
using System.Security.Cryptography;
using System.Text;

namespace EvveLio.Utilities
{
    public static class StringProtect
    {
        public static string protect(string text, string salt)
        {
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Encoding.UTF8.GetBytes(salt ?? ""), DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        public static string unprotect(string protectedText, string salt)
        {
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(protectedText), Encoding.UTF8.GetBytes(salt ?? ""), DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
    }
}
