/*
 * Keeps the options and rules in a plain text file of "key value" lines. Load starts from the
 * defaults in AppSettings and lets each recognised line override them, skipping blank, "#"
 * comment, unknown or malformed lines. Save writes the same keys and rule words back, so a saved
 * file loads into the same options and rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CpuGuard {
    // The main window's options and the rules, kept across restarts.
    internal sealed class AppSettings {
        public bool KeepInTray = true;
        public bool Boost = true;
        public int BoostAt = 80;
        public BoostMode BoostMode = BoostMode.Slow;
        /// <summary>
        /// Rules as read from the file, in file order; Save writes rules from the list it is
        /// passed, not from this list.
        /// </summary>
        public readonly List<RuleSpec> Rules = new List<RuleSpec>();
    }

    internal static class SettingsFile {
        public static string DefaultPath {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CpuGuard", "CpuGuard.ini"); }
        }

        public static AppSettings Load(string path) {
            AppSettings s = new AppSettings();
            // With no file yet, the field defaults above are returned as they stand.
            if (!File.Exists(path)) return s;
            char[] space = new[] { ' ', '\t' };
            foreach (string raw in File.ReadAllLines(path)) {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // The key is everything before the first space or tab, so a line with no value is
                // skipped.
                int i = line.IndexOfAny(space);
                if (i < 0) continue;
                string key = line.Substring(0, i).ToLowerInvariant();
                string value = line.Substring(i + 1).Trim();
                // Only "no" or "off" turn a flag off; "yes", "on" or any other word turns it on.
                bool off = value.Equals("no", StringComparison.OrdinalIgnoreCase) || value.Equals("off", StringComparison.OrdinalIgnoreCase);

                RuleSpec spec = new RuleSpec();
                switch (key) {
                    case "keep-in-tray": s.KeepInTray = !off; continue;
                    case "focus-boost": s.Boost = !off; continue;
                    // "focus-boost-at 85%" gives 85; a number outside 50 to 95 leaves the earlier
                    // value, 80 by default.
                    case "focus-boost-at": {
                            int v;
                            if (int.TryParse(value.TrimEnd('%'), out v) && v >= 50 && v <= 95) s.BoostAt = v;
                            continue;
                        }
                    case "focus-boost-mode":
                        // Any word other than "freeze" selects slowing.
                        s.BoostMode = value.Equals("freeze", StringComparison.OrdinalIgnoreCase) ? BoostMode.Freeze : BoostMode.Slow;
                        continue;
                    case "block":
                        spec.Kind = RuleKind.Block;
                        spec.Name = value;
                        break;
                    case "efficiency":
                        spec.Kind = RuleKind.Efficiency;
                        spec.Name = value;
                        break;
                    case "never-slow":
                        spec.Kind = RuleKind.Exempt;
                        spec.Name = value;
                        break;
                    case "limit": {
                            int sp = value.IndexOfAny(space);
                            if (sp < 0) continue;
                            int pct;
                            // "limit 30% app.exe" gives Percent 30 and Name "app.exe"; a percent
                            // outside 1 to 99 drops the line.
                            if (!int.TryParse(value.Substring(0, sp).TrimEnd('%'), out pct) || pct < 1 || pct > 99) continue;
                            spec.Kind = RuleKind.Limit;
                            spec.Percent = pct;
                            spec.Name = value.Substring(sp + 1).Trim();
                            break;
                        }
                    default:
                        continue;
                }
                // Only rule lines get here, because the option keys and unknown keys leave through
                // continue.
                if (spec.Name.Length > 0) s.Rules.Add(spec);
            }
            return s;
        }

        /// <summary>
        /// The rules written come from the caller, sorted by name without regard to case, so file
        /// order is not kept.
        /// </summary>
        public static void Save(string path, AppSettings s, IEnumerable<Rule> rules) {
            // The folder may not exist on the first save, and writing the file would fail without
            // it.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# CPU Guard settings. Edit only while CPU Guard is closed.");
            sb.AppendLine("# Rule lines:  block <app.exe>  |  limit <percent> <app.exe>  |  efficiency <app.exe>  |  never-slow <app.exe>");
            sb.AppendLine("keep-in-tray " + (s.KeepInTray ? "yes" : "no"));
            sb.AppendLine("focus-boost " + (s.Boost ? "on" : "off"));
            sb.AppendLine("focus-boost-at " + s.BoostAt);
            sb.AppendLine("focus-boost-mode " + (s.BoostMode == BoostMode.Freeze ? "freeze" : "slow"));
            foreach (Rule r in rules.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)) {
                if (r.Kind == RuleKind.Limit) sb.AppendLine("limit " + r.Percent + " " + r.Name);
                else if (r.Kind == RuleKind.Block) sb.AppendLine("block " + r.Name);
                else if (r.Kind == RuleKind.Exempt) sb.AppendLine("never-slow " + r.Name);
                else sb.AppendLine("efficiency " + r.Name);
            }
            // Written as UTF-8 without a byte order mark, so the first key is not read with a
            // marker stuck to it.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
