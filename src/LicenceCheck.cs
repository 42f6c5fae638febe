using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;

namespace CpuGuard
{
    // The licence server said no to the request itself, rather than answering about the key.
    internal sealed class CloudError : Exception
    {
        // A busy or failing server: worth asking again later, so Licence treats it as offline.
        public readonly bool Transient;

        public CloudError(string message, bool transient) : base(message)
        {
            Transient = transient;
        }
    }

    // Asks the licence server about a key: a form post, answered by key=value lines.
    internal static class LicenceCheck
    {
        // Read at every check, so a run or a test can point it at the stand-in in stubs/.
        static string Server
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("CPUGUARD_LICENCE_SERVER");
                return string.IsNullOrEmpty(url) ? "https://licences.example" : url.TrimEnd('/');
            }
        }

        // seat null: register this PC for the key. Otherwise only ask whether the licence on
        // this seat still holds.
        public static LicenceState Online(string key, KeyRecord seat, out DateTime serverNow, out KeyRecord record)
        {
            NameValueCollection form = new NameValueCollection();
            form["key"] = key;
            form["device"] = Device.Id;
            if (seat != null)
            {
                form["uid"] = seat.Uid;
                form["plan"] = seat.Plan;
                form["start"] = seat.Start.Ticks.ToString();
                form["days"] = seat.Days.ToString();
                form["device-limit"] = seat.DeviceLimit.ToString();
                form["devices"] = string.Join(",", seat.Devices);
            }

            byte[] reply;
            using (WebClient web = new WebClient())
            {
                try
                {
                    reply = web.UploadValues(Server + (seat == null ? "/register" : "/check"), form);
                }
                catch (WebException e)
                {
                    using (HttpWebResponse r = e.Response as HttpWebResponse)
                    {
                        // No HTTP answer at all: connection trouble, which Licence treats as offline.
                        if (r == null) throw;
                        int code = (int)r.StatusCode;
                        if (code >= 500 || code == 429)
                            throw new CloudError("licence server busy (" + code + ")", true);
                        string body;
                        using (StreamReader s = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                            body = s.ReadToEnd().Trim();
                        if (body.Length == 0) throw;
                        string words;
                        throw new CloudError(Lines(body).TryGetValue("message", out words) ? words : body, false);
                    }
                }
            }

            Dictionary<string, string> a = Lines(Encoding.UTF8.GetString(reply));
            serverNow = Ticks(a, "server-now");
            record = null;
            string said = Value(a, "status");
            LicenceStatus status;
            // Only a status named exactly counts: Enum.TryParse alone also takes "0" for Ok.
            if (!Enum.TryParse(said, out status) || status.ToString() != said)
                throw new CloudError("unexpected answer from the licence server", false);
            if (status != LicenceStatus.Ok)
                return LicenceState.Fail(status, Value(a, "message"));

            int days, limit;
            int.TryParse(Value(a, "days"), out days);
            int.TryParse(Value(a, "device-limit"), out limit);
            record = new KeyRecord {
                Uid = Value(a, "uid"), Plan = Value(a, "plan"), Start = Ticks(a, "start"),
                Days = days, DeviceLimit = limit,
                Devices = new List<string>(Value(a, "devices").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)),
            };
            return new LicenceState {
                Status = status, Plan = record.Plan, Until = Ticks(a, "until"),
                Warning = Value(a, "warning"), Notice = Value(a, "notice"),
            };
        }

        static Dictionary<string, string> Lines(string text)
        {
            Dictionary<string, string> a = new Dictionary<string, string>();
            foreach (string line in text.Split('\n'))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) a[line.Substring(0, eq)] = line.Substring(eq + 1).TrimEnd('\r');
            }
            return a;
        }

        // A missing field reads as empty.
        static string Value(Dictionary<string, string> a, string name)
        {
            string v;
            return a.TryGetValue(name, out v) ? v : "";
        }

        // Dates travel as UTC tick counts, read as SavedLicence reads them; a bad one is MinValue.
        static DateTime Ticks(Dictionary<string, string> a, string name)
        {
            return SavedLicence.Ticks(Value(a, name));
        }
    }
}
