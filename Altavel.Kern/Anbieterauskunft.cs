namespace Altavel.Kern;

/// <summary>
/// Wer hinter einer Adresse steht. Als Datensatz gleich, wenn Art und Name gleich sind, damit
/// ein Anbieter in Listen und Wörterbüchern einmal zählt.
/// </summary>
public sealed record Anbieterauskunft(Anbieterart Art, string Name)
{
    public static Anbieterauskunft Unbekannt { get; } = new(Anbieterart.Unbekannt, "");

    public static Anbieterauskunft Intern { get; } = new(Anbieterart.Intern, "");

    /// <summary>Noch nicht nachgeschlagen.</summary>
    public static Anbieterauskunft Offen { get; } = new(Anbieterart.Offen, "");

    public bool HatNamen => Name.Length > 0;
}
