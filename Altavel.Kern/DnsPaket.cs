using System.Globalization;

namespace Altavel.Kern;

/// Ein mitgeschriebenes DNS-Paket, schon ausgewertet.
public sealed record DnsPaket(DateTime Zeit, string Quelle, string Ziel, bool Antwort, string Name, int Typ,
	double? AntwortMs, int? Rcode, int? Ttl, int Antworten)
{
	/// Lesbarer Name der Anfrageart, soweit häufig.
	public string TypName => Typ switch
	{
		1 => "A", 28 => "AAAA", 5 => "CNAME", 33 => "SRV", 35 => "NAPTR",
		_ => Typ.ToString(CultureInfo.InvariantCulture),
	};

	/// Liest ein Paket aus `|`-getrennten Feldern: Zeit an Stelle 1, Quelle an 2 (sonst 3), Ziel an 4 (sonst 5),
	/// ab `ab` dann Antwort, Name, Typ, Antwortzeit in Sekunden, Rcode, Ttl und Zahl der Antworten.
	public static DnsPaket? AusFeldern(string[] c, int ab)
	{
		// Fehlende Felder geben "".
		string F(int p) => p >= c.Length ? "" : c[p];
		// Only the part before the first comma is parsed, so "300,60" gives 300; unparsable text
		// gives null.
		int? Zahl(string s) => int.TryParse(s.Split(',', StringSplitOptions.None)[0], NumberStyles.Integer,
			CultureInfo.InvariantCulture, out var v) ? v : null;

		// Without a readable timestamp the whole packet is rejected.
		if (TraceEngine.EpochToDate(F(1)) is not { } zeit)
			return null;
		// The field holds seconds and is stored as milliseconds, e.g. 0.0125 becomes 12.5.
		var sek = double.TryParse(F(ab + 3), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x * 1000.0 : (double?)null;
		var antwort = F(ab) is "1" or "True" or "true";

		// An empty field 2 or 4 falls back to the next position.
		string quelle = F(2).Length > 0 ? F(2) : F(3);
		string ziel   = F(4).Length > 0 ? F(4) : F(5);

		// Missing type or answer count become 0, while Rcode and Ttl stay null.
		return new DnsPaket(zeit, quelle, ziel, antwort,
			F(ab + 1), Zahl(F(ab + 2)) ?? 0, sek, Zahl(F(ab + 4)), Zahl(F(ab + 5)), Zahl(F(ab + 6)) ?? 0);
	}
}
