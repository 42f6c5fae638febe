using System.Windows.Forms;

namespace CpuGuard
{
    // Both lists repaint on every tick; double buffering keeps them from flickering.
    internal sealed class SmoothList : ListView
    {
        public SmoothList()
        {
            DoubleBuffered = true;
        }
    }
}
