using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CpuGuard
{
    /// <summary>
    /// The saved licence for the current Windows user: key=value lines, encrypted with DPAPI so
    /// only this user on this PC can read them.
    /// </summary>
    internal sealed class SavedLicence
    {
        /// <summary>
        /// Changing these bytes makes every existing saved file unreadable, so Load returns null
        /// and everyone is asked for their key again.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CPU Guard licence v1");

        public string Key = "";
        public string Plan = "";
        public string Uid = "";
        public DateTime Start;
        public int Days;
        public int DeviceLimit = 1;
        public DateTime Until;
        public string Warning = "";
        // The newest server message this PC has already been told about.
        public string NoticeSeen = "";
        // CheckedServer is the server's clock when it last said this licence is good;
        // CheckedLocal is the local clock at the same moment.
        public DateTime CheckedServer;
        public DateTime CheckedLocal;
        // When this licence last checked its registration against the server. Kept apart
        // from CheckedLocal, which only says the licence's own end date is known.
        public DateTime KeyCheckedLocal;

        // The seat this key occupied in the answer that registered it, so the cached
        // copy the app keeps can tell this exact PC without talking to the server.
        public KeyRecord Record(string device)
        {
            return new KeyRecord {
                Uid = Uid, Plan = Plan, Start = Start, Days = Days,
                DeviceLimit = DeviceLimit, Devices = new List<string> { device },
            };
        }

        public static string DefaultPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "CpuGuard", "licence.dat");
            }
        }

        // Null when there is nothing saved or the file cannot be read (wrong PC,
        // different user, tampered) — both mean the same thing: ask for the key again.
        public static SavedLicence Load(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                // Unprotect throws for another user, another PC or altered bytes; the catch below
                // turns that into null.
                byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy,
                    DataProtectionScope.CurrentUser);
                SavedLicence s = new SavedLicence();
                foreach (string line in Encoding.UTF8.GetString(data).Split('\n'))
                {
                    int eq = line.IndexOf('=');
                    // Lines with no '=' or an empty name are skipped, and unknown names are
                    // ignored, so a file with extra entries still loads.
                    if (eq <= 0) continue;
                    string k = line.Substring(0, eq);
                    string v = line.Substring(eq + 1);
                    switch (k)
                    {
                        case "key": s.Key = v; break;
                        case "plan": s.Plan = v; break;
                        case "uid": s.Uid = v; break;
                        case "warning": s.Warning = v; break;
                        case "notice-seen": s.NoticeSeen = v; break;
                        case "start": s.Start = Ticks(v); break;
                        // A value that does not parse sets Days to 0.
                        case "days": int.TryParse(v, out s.Days); break;
                        case "device-limit": int.TryParse(v, out s.DeviceLimit); break;
                        case "until": s.Until = Ticks(v); break;
                        case "checked-server": s.CheckedServer = Ticks(v); break;
                        case "checked-local": s.CheckedLocal = Ticks(v); break;
                        case "key-checked-local": s.KeyCheckedLocal = Ticks(v); break;
                    }
                }
                // A file without a well-formed key counts as nothing saved.
                return LicenceKey.IsWellFormed(s.Key) ? s : null;
            }
            catch { return null; }
        }

        public void Save(string path)
        {
            StringBuilder b = new StringBuilder();
            b.Append("key=").Append(Key).Append('\n');
            b.Append("plan=").Append(Plan).Append('\n');
            // Free-text fields go through OneLine because a line break inside a value would split
            // it into a separate line on load.
            b.Append("uid=").Append(OneLine(Uid)).Append('\n');
            b.Append("warning=").Append(OneLine(Warning)).Append('\n');
            b.Append("notice-seen=").Append(OneLine(NoticeSeen)).Append('\n');
            // Dates are stored as tick counts and read back by Ticks as UTC.
            b.Append("start=").Append(Start.Ticks).Append('\n');
            b.Append("days=").Append(Days).Append('\n');
            b.Append("device-limit=").Append(DeviceLimit).Append('\n');
            b.Append("until=").Append(Until.Ticks).Append('\n');
            b.Append("checked-server=").Append(CheckedServer.Ticks).Append('\n');
            b.Append("checked-local=").Append(CheckedLocal.Ticks).Append('\n');
            b.Append("key-checked-local=").Append(KeyCheckedLocal.Ticks).Append('\n');
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(b.ToString()),
                Entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writing to a sibling .tmp file first means a failed write leaves the previous file
            // untouched. Delete and Move are two steps, so a crash between them leaves only the
            // .tmp file, which Load never reads.
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, data);
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        static string OneLine(string s) { return (s ?? "").Replace('\r', ' ').Replace('\n', ' '); }

        internal static DateTime Ticks(string v)
        {
            long t;
            // Missing, non-numeric or out-of-range values become DateTime.MinValue. For
            // CheckedLocal, that makes the saved answer count as too old to trust.
            if (!long.TryParse(v, out t) || t < 0 || t > DateTime.MaxValue.Ticks) return DateTime.MinValue;
            return new DateTime(t, DateTimeKind.Utc);
        }
    }
}
