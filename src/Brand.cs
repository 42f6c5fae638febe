using System.Drawing;

namespace CpuGuard
{
    internal static class Brand
    {
        // The logo ships inside the program. It is copied out, because a bitmap read from a
        // stream needs that stream for as long as it lives.
        public static Bitmap LoadLogo()
        {
            try
            {
                using (var s = typeof(Brand).Assembly.GetManifestResourceStream("CpuGuard.logo.png"))
                using (var img = Image.FromStream(s))
                    return new Bitmap(img);
            }
            catch
            {
                // A missing or unreadable resource (a null stream included) means no logo.
                return null;
            }
        }
    }
}
