using System.Diagnostics;

namespace CpuGuard
{
    internal static class Cloud
    {
        // Opens a page in the browser. A PC with no browser set up just gets no page: a link
        // must never take the app down.
        public static void Open(string url)
        {
            try
            {
                using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { }
            }
            catch
            {
            }
        }
    }
}
