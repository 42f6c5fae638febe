using System;
using System.Text;

namespace CpuGuard
{
    internal static class LicenceKey
    {
        // A key copied from a web page or a mail comes wrapped over lines and padded with spaces;
        // no white space belongs to the key itself.
        public static string Clean(string key)
        {
            StringBuilder b = new StringBuilder(key.Length);
            foreach (char c in key)
                if (!char.IsWhiteSpace(c)) b.Append(c);
            return b.ToString();
        }

        // Only the shape: whether the key is good is for the server to say.
        public static bool IsWellFormed(string key)
        {
            return key.Length == 165 && key.StartsWith("CPUG-", StringComparison.Ordinal);
        }
    }
}
