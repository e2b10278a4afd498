using System.Security.Cryptography;
using Altavel.Kern;

namespace Altavel.Oberflaeche.Dienste;

/// <summary>
/// Der Beispiel-Mitschnitt, der mit Altavel kommt: drei Anrufe über einen eigenen Server. Er
/// lässt sich ohne Lizenz öffnen — nur die mitgelieferte Datei, an ihrem Platz und mit ihrem Inhalt.
/// </summary>
public static class Beispiel
{
    private const string Pruefsumme = "7D6774ACB302EA9D040746E72A906CE841690681878E75D199F9FE7C050D5382";

    public static IReadOnlyList<string> Pfade { get; } = [Path.Combine(AppContext.BaseDirectory, "Beispiel", "beispiel.pcapng.gz")];

    public static bool Vorhanden => Pfade.All(File.Exists);

    /// <summary>Ist das die mitgelieferte Datei — derselbe Pfad und derselbe Inhalt?</summary>
    public static bool IstBeispiel(string pfad)
    {
        if (!Pfade.Contains(Path.GetFullPath(pfad), StringComparer.OrdinalIgnoreCase) || !File.Exists(pfad)) return false;
        using var f = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(f)) == Pruefsumme;
    }

    /// <summary>Die eigenen Netze des Beispiels, solange keine eingetragen sind.</summary>
    public static List<Netzeintrag> Netze { get; } =
    [
        new() { Muster = "10.0.0.10", Name = "Telefonieserver", Rolle = Netzrolle.EigenesSystem },
        new() { Muster = "10.0.1.0/24", Name = "Telefone", Rolle = Netzrolle.EigenesNetz },
        new() { Muster = "203.0.113.0/24", Name = "Beispiel-Anbieter", Rolle = Netzrolle.Anbieter },
    ];
}
