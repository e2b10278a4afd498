namespace Altavel.Kern;

/// <summary>Wonach gesucht wird: Zeit, Nummer und der Text der Anfrage für den Bericht.</summary>
public sealed record Anrufanfrage(DateTime? Zeit, string Nummer, string Text);
