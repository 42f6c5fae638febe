using System;
using System.Collections.Generic;

namespace CpuGuard
{
    // The server's record of a key: who holds it, its plan and term, and the PCs it is
    // registered on.
    internal sealed class KeyRecord
    {
        public string Uid;
        public string Plan;
        public DateTime Start;
        public int Days;
        public int DeviceLimit;
        public List<string> Devices;
    }
}
