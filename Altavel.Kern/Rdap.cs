using System.Net;
using System.Text.Json;

namespace Altavel.Kern;

/// Eine aufgelöste RDAP-Antwort für eine IP-Adresse  (RFC 9224): der Name des Inhabers und der Bereich, über den
/// er sich erstreckt.
public sealed record RdapAntwort(string Name, IpBereich Bereich);

/// Die reine Auswertung der RDAP-Auflösung: das IANA-Verzeichnis lesen, die zuständige Basis zu einer Adresse
/// wählen und aus einer RDAP-Antwort den Inhaber und den Zuweisungsbereich bestimmen.
public static class Rdap
{
	/// Die IANA-Verzeichnisdatei (`ipv4`/`ipv6-address-space.json`): eine Zeile je Zweig — die Bereiche und die
	/// RDAP-Adressen, unter denen sie beantwortet werden. Zeilen ohne brauchbare RDAP-Adresse fallen weg.
	public static List<(IpBereich Bereich, Uri Basis)> VerzeichnisLesen(string json)
	{
		var liste = new List<(IpBereich, Uri)>();
		using var dok = JsonDocument.Parse(json);
		// A directory without a `services` array yields an empty list rather than an error.
		if (!dok.RootElement.TryGetProperty("services", out var zeilen) || zeilen.ValueKind != JsonValueKind.Array)
			return liste;

		foreach (var zeile in zeilen.EnumerateArray())
		{
			// Each row must hold at least the range list and the address list; shorter or
			// malformed rows are skipped.
			if (zeile.ValueKind != JsonValueKind.Array || zeile.GetArrayLength() < 2)
				continue;
			var bereiche = zeile[0];
			var adressen = zeile[1];
			if (bereiche.ValueKind != JsonValueKind.Array || adressen.ValueKind != JsonValueKind.Array)
				continue;

			var alle = adressen.EnumerateArray()
				.Where(a => a.ValueKind == JsonValueKind.String)
				.Select(a => a.GetString())
				.ToList();
			// Eine `https`-Adresse vor einer `http`-Adresse nehmen.
			var url = alle.FirstOrDefault(u => u!.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
			          ?? alle.FirstOrDefault(u => u!.StartsWith("http://", StringComparison.OrdinalIgnoreCase));
			// A row whose only addresses use another scheme or are not absolute URIs is dropped
			// with all its ranges.
			if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var basis))
				continue;

			// Every range of a row shares the same base; unreadable range strings are skipped
			// individually.
			foreach (var bereich in bereiche.EnumerateArray())
				if (bereich.ValueKind == JsonValueKind.String && IpBereich.TryLesen(bereich.GetString(), out var b))
					liste.Add((b, basis));
		}
		return liste;
	}

	/// Zu einer Adresse gehört von den enthaltenden Zweigen der schmalste, also der mit dem kleinsten Umfang.
	public static Uri? BasisFuer(IEnumerable<(IpBereich Bereich, Uri Basis)> verzeichnis, IPAddress adresse) =>
		verzeichnis.Where(d => d.Bereich.Enthaelt(adresse)).OrderBy(d => d.Bereich.Umfang).Select(d => d.Basis).FirstOrDefault();

	/// Aus einer RDAP-Antwort der **Inhaber** und der **Zuweisungsbereich** zur gefragten Adresse. Der Name kommt vom
	/// `registrant`, sonst aus `name`, sonst aus der ersten Bemerkung. Deckt der gelesene Bereich die gefragte Adresse
	/// nicht, gilt die Adresse allein.
	public static RdapAntwort? AntwortLesen(string json, IPAddress gefragt)
	{
		using var dok = JsonDocument.Parse(json);
		var e = dok.RootElement;
		if (e.ValueKind != JsonValueKind.Object)
			return null;

		// Registrant beats the object's own `name`, which beats the first remark; an empty or
		// blank result means no answer at all.
		string? name = Inhaber(e) ?? Text(e, "name") ?? ErsteBemerkung(e);
		if (string.IsNullOrWhiteSpace(name))
			return null;
		// The name is trimmed; if the parsed range does not contain the queried address, a
		// single-address range is used instead.
		return new RdapAntwort(name.Trim(),
			Bereich(e, gefragt) is { } bereich && bereich.Enthaelt(gefragt) ? bereich : IpBereich.Einzeln(gefragt));
	}

	static string? Text(JsonElement e, string feld) =>
		e.TryGetProperty(feld, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;

	// ----------------------------------------------------------------  Inhaber
	/// Der vCard-Name des Objekts mit der Rolle `registrant`; fehlt ein solcher, wird in den eingebetteten Objekten
	/// weitergesucht.
	private static string? Inhaber(JsonElement e)
	{
		// Without an `entities` array there is no registrant at this level or below.
		if (!e.TryGetProperty("entities", out var en) || en.ValueKind != JsonValueKind.Array)
			return null;
		foreach (var ent in en.EnumerateArray())
		{
			if (ent.ValueKind != JsonValueKind.Object)
				continue;
			// Role comparison ignores case; a registrant without a usable vCard name does not stop
			// the search.
			if (ent.TryGetProperty("roles", out var rollen) && rollen.ValueKind == JsonValueKind.Array
				&& rollen.EnumerateArray().Any(r => r.ValueKind == JsonValueKind.String && string.Equals(r.GetString(), "registrant", StringComparison.OrdinalIgnoreCase)))
			{
				var name = VcardName(ent);
				if (name is not null)
					return name;
			}
		}
		// Only after no direct registrant is found do nested entities get searched, depth-first in
		// array order.
		foreach (var ent in en.EnumerateArray())
		{
			if (ent.ValueKind != JsonValueKind.Object)
				continue;
			var name = Inhaber(ent);
			if (name is not null)
				return name;
		}
		return null;
	}

	// jCard (RFC 7095): `["vcard", [["fn", {}, "text", "Name"], …]]`.
	static string? VcardName(JsonElement ent)
	{
		if (!ent.TryGetProperty("vcardArray", out var jCard) || jCard.ValueKind != JsonValueKind.Array
			|| jCard.GetArrayLength() < 2 || jCard[1].ValueKind != JsonValueKind.Array)
			return null;
		foreach (var eigenschaft in jCard[1].EnumerateArray())
		{
			// A jCard property needs name, parameters, type and value, so arrays shorter than four
			// are skipped.
			if (eigenschaft.ValueKind != JsonValueKind.Array || eigenschaft.GetArrayLength() < 4)
				continue;
			// Only `fn` counts, compared case-sensitively.
			if (eigenschaft[0].ValueKind != JsonValueKind.String || eigenschaft[0].GetString() != "fn")
				continue;
			if (eigenschaft[3].ValueKind == JsonValueKind.String && eigenschaft[3].GetString() is { } s && !string.IsNullOrWhiteSpace(s))
				return s;
		}
		return null;
	}

	static string? ErsteBemerkung(JsonElement e)
	{
		if (!e.TryGetProperty("remarks", out var bemerkungen) || bemerkungen.ValueKind != JsonValueKind.Array)
			return null;
		// Returns the first non-blank line of the first remark that has one, searching all remarks
		// in order.
		foreach (var bemerkung in bemerkungen.EnumerateArray())
			if (bemerkung.ValueKind == JsonValueKind.Object && bemerkung.TryGetProperty("description", out var zeilen)
				&& zeilen.ValueKind == JsonValueKind.Array)
				foreach (var zeile in zeilen.EnumerateArray())
					if (zeile.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(zeile.GetString()))
						return zeile.GetString();
		return null;
	}

	// --------------------------------------------------------  Zuweisungsbereich
	/// Der Bereich der Netzzuweisung: zuerst `startAddress`/`endAddress`, sonst aus `cidr0_cidrs`.
	static IpBereich? Bereich(JsonElement netz, IPAddress gefragt)
	{
		// 1. `startAddress`/`endAddress`, wenn beide lesbar, von derselben Familie und richtig geordnet sind.
		if (IpBereich.TryAdresse(Text(netz, "startAddress"), out var anfang)
			&& IpBereich.TryAdresse(Text(netz, "endAddress"), out var ende))
		{
			IpBereich.AlsZahl(anfang!, out var familieA, out var vonA);
			IpBereich.AlsZahl(ende!, out var familieE, out var bisE);
			// Mixed families or a start above the end discard this pair, and the search falls
			// through to `cidr0_cidrs`.
			if (familieA == familieE && vonA <= bisE)
				return new IpBereich(familieA, vonA, bisE);
		}

		// 2. `cidr0_cidrs`: mehrere eingetragene Netze. Es gilt das zur gefragten Adresse passende, sonst das erste.
		if (netz.TryGetProperty("cidr0_cidrs", out var cidrs) && cidrs.ValueKind == JsonValueKind.Array)
		{
			IpBereich? ungeteilt = null;
			foreach (var cidr in cidrs.EnumerateArray())
				if (cidr.ValueKind == JsonValueKind.Object)
				{
					var adresse = Text(cidr, "v4prefix") ?? Text(cidr, "v6prefix");
					if (adresse is not null && cidr.TryGetProperty("length", out var lang) && lang.ValueKind == JsonValueKind.Number
						&& lang.TryGetInt32(out var praefix)
						&& IpBereich.TryLesen(adresse + "/" + praefix, out var feld))
					{
						if (feld.Enthaelt(gefragt))
							return feld;
						// Keeps the first readable prefix as fallback when none contains the
						// queried address.
						ungeteilt ??= feld;
					}
				}
			return ungeteilt;
		}
		return null;
	}
}
