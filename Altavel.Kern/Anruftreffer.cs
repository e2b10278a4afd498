/*
 * Holds one matched call: the external SIP dialog for a request, an optional agent dialog with its
 * end distance, numbers, times, match quality, recordings and further legs, and derives talk time,
 * agent certainty and the agent's name from these values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altavel.Kern
{
    public sealed class Anruftreffer
    {
        public required Anrufanfrage Anfrage { get; init; }
        public Anrufart Art { get; init; }
        public required SipDialog Extern { get; init; }
        public SipDialog? Agent { get; set; }
        public double? AgentEndabstand { get; set; }
        public bool Ausgehend { get; init; }
        public string Server { get; init; } = "";
        public string Trunk { get; init; } = "";
        public string NummerA { get; init; } = "";
        public string NummerB { get; init; } = "";
        public string Schlusscode { get; init; } = "";
        public DateTime? Beginn { get; init; }
        public DateTime? Angenommen { get; init; }
        public DateTime? Ende { get; init; }
        public Nummernpassung Passung { get; init; }
        public double? Abweichung { get; init; }
        public bool AusserhalbFenster { get; set; } = false;
        public List<string> Mitschnitte { get; } = new();
        public List<SipDialog> WeitereBeine { get; } = new();

        /// <summary>
        /// Counts seconds from Angenommen to Ende, and gives 0 if either is missing or the end is
        /// not after the start; answered 10:00:00 and ended 10:02:30 gives 150.
        /// </summary>
        public double Gespraechsdauer
        {
            get
            {
                if (Angenommen is not DateTime start || Ende is not DateTime ende || ende <= start)
                    return 0;

                return (ende - start).TotalSeconds;
            }
        }

        /// <summary>
        /// True only when AgentEndabstand has a value of at most 0.5, so null gives false.
        /// </summary>
        public bool AgentSicher => AgentEndabstand is <= 0.5;
        /// <summary>
        /// Reads the agent dialog's first INVITE, empty if none: a Browser side wins, otherwise
        /// outgoing calls or INVITEs sent from Server take ToUser, else FromUser.
        /// </summary>
        public string AgentName
        {
            get
            {
                SipPacket? invite = Agent?.Messages.FirstOrDefault(m => m.Method == "INVITE");
                if (invite == null)
                    return "";
                if (invite.Source == "Browser")
                    return invite.FromUser;
                if (invite.Destination == "Browser")
                    return invite.ToUser;
                if (Ausgehend || invite.Source == Server)
                    return invite.ToUser;
                return invite.FromUser;
            }
        }
    }
}
