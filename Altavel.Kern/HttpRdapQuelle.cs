using System.Net.Http.Headers;

namespace Altavel.Kern;

// Die Netzseite der RDAP-Auflösung: holt eine RDAP-Antwort per HTTP.
//
// Der geteilte `HttpClient` — ein einziger für den Prozeß, mit dem Verzeichnis-Zeitlimit und den
// RDAP-Kopfzeilen.
public sealed class HttpRdapQuelle: IRdapQuelle
{
	/// <summary>
	/// One client for the whole process, so connections are reused; it is never disposed.
	/// </summary>
	static readonly HttpClient Client = Erzeugen();

	static HttpClient Erzeugen() => new()
	{
		Timeout        = Anbieterbestimmung.Zeitlimit,
		DefaultRequestHeaders =
		{
			Accept = { new MediaTypeWithQualityHeaderValue("application/rdap+json"),
				       new MediaTypeWithQualityHeaderValue("application/json", 0.9) },
			UserAgent = { new ProductInfoHeaderValue("Altavel", "0.3") },
		},
	};

	public async Task<string?> HolenAsync(Uri adresse, CancellationToken abbruch)
	{
		// Der geteilte Client (s.o.): er wird nicht entsorgt, sondern bleibt für den ganzen Prozeß.
		using var antwort = await Client.GetAsync(adresse, abbruch).ConfigureAwait(false);
		// A non-success status throws here, so callers never parse an error body as an RDAP reply.
		antwort.EnsureSuccessStatusCode();
		return await antwort.Content.ReadAsStringAsync(abbruch).ConfigureAwait(false);
	}
}
