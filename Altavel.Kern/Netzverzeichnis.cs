namespace Altavel.Kern
{
    /// Verzeichniseintrag
    public sealed class Netzeintrag
    {
        /// Adressmuster
        public string Muster { get; set; } = "";

        /// Anlagenname
        public string Name { get; set; } = "";

        /// Rolle
        public Netzrolle Rolle { get; set; } = Netzrolle.EigenesNetz;

        /// Gültigkeit
        public bool Gueltig
        {
            // An entry counts only if its pattern parses as an address range and its name is not
            // blank; "  " as a name makes it invalid.
            get { return IpBereich.TryLesen(Muster, out _) && Name.Trim().Length > 0; }
        }
    }

    /// Netzverzeichnis der erkannten Netzwerke
    public sealed class Netzverzeichnis
    {
        /// Gültige Einträge mit ihrem Adressbereich
        private readonly List<(IpBereich Bereich, Netzeintrag Eintrag)> _netze = [];

        /// Erstellt ein Netzverzeichnis-Objekt
        public Netzverzeichnis(IEnumerable<Netzeintrag> netze)
        {
            // Invalid entries are dropped silently, so a lookup never sees them; an empty input
            // gives a directory in which every search returns null.
            foreach (var n in netze)
            {
                // The pattern is parsed a second time here to keep the range next to the entry, so
                // Suchen need not parse on each call.
                if (n.Gueltig && IpBereich.TryLesen(n.Muster, out var b))
                {
                    _netze.Add((b, n));
                }
            }
        }

        /// Ist das eigene System bekannt?
        public bool HatEigenesSystem => _netze.Any(n => n.Eintrag.Rolle == Netzrolle.EigenesSystem);

        /// Der engste passende Eintrag, sonst `null`.
        public Netzeintrag? Suchen(string ip)
        {
            // An unparsable address yields null rather than an exception, so IstEigenesSystem is
            // then false.
            if (!IpBereich.TryAdresse(ip, out var a))
            {
                return null;
            }

            // The narrowest range wins: an address inside both a /16 and a /24 gets the /24 entry.
            // Equal sizes keep input order, because OrderBy is stable.
            return _netze.Where(n => n.Bereich.Enthaelt(a)).OrderBy(n => n.Bereich.Umfang).Select(n => n.Eintrag).FirstOrDefault();
        }

        /// Gehört die Gerät-Adresse zum eigenen System?
        public bool IstEigenesSystem(string ip) => Suchen(ip)?.Rolle == Netzrolle.EigenesSystem;
    }
}
