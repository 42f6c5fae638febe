using System.Drawing;

namespace CpuGuard
{
    // The colours of the whole interface, in one place.
    internal static class Theme
    {
        public static readonly Color Ink = Color.FromArgb(17, 24, 39);
        public static readonly Color Muted = Color.FromArgb(107, 114, 128);
        public static readonly Color Soft = Color.FromArgb(249, 250, 251);
        public static readonly Color Line = Color.FromArgb(209, 213, 219);
        public static readonly Color Hover = Color.FromArgb(243, 244, 246);
        public static readonly Color Accent = Color.FromArgb(37, 99, 235);
        public static readonly Color AccentSoft = Color.FromArgb(239, 246, 255);
        public static readonly Color Ice = Color.FromArgb(8, 145, 178);
        public static readonly Color GoodText = Color.FromArgb(21, 128, 61);
        public static readonly Color BadText = Color.FromArgb(185, 28, 28);
        public static readonly Color WarnText = Color.FromArgb(180, 83, 9);
        public static readonly Color Violet = Color.FromArgb(109, 40, 217);

        // The colour of the kind's button on the app page, so a rule reads like the button that
        // set it.
        public static Color Kind(RuleKind kind)
        {
            switch (kind)
            {
                case RuleKind.Limit: return Accent;
                case RuleKind.Efficiency: return GoodText;
                case RuleKind.Block: return BadText;
                default: return Violet;
            }
        }
    }
}
