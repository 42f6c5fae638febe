using System;

namespace CpuGuard
{
    // One answer about the licence: from the server, from the saved copy, or why there is none.
    internal sealed class LicenceState
    {
        public LicenceStatus Status;
        // Why there is no licence; empty when Status is Ok.
        public string Message;
        // "trial", or the paid plan's name as the server gives it.
        public string Plan;
        public DateTime Until;
        public string Warning;
        // A message from the server, shown once through Licence.TakeNotice.
        public string Notice;
        public bool FromCache;

        public bool Ok { get { return Status == LicenceStatus.Ok; } }

        // ActivationForm puts this into "has a ... until": "Free trial", "Personal licence".
        public string PlanName
        {
            get
            {
                if (Plan == "trial") return "Free trial";
                if (string.IsNullOrEmpty(Plan)) return "Licence";
                return char.ToUpperInvariant(Plan[0]) + Plan.Substring(1) + " licence";
            }
        }

        // The footer link's words, before MainForm adds "Licence key".
        public string Summary
        {
            get
            {
                if (Ok) return PlanName + " until " + Licence.Date(Until);
                // NoKey from the saved copy comes with no message.
                return string.IsNullOrEmpty(Message) ? "No licence" : Message;
            }
        }

        public static LicenceState Fail(LicenceStatus status, string message)
        {
            return new LicenceState { Status = status, Message = message };
        }
    }
}
