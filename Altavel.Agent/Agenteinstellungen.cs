/*
 * Keeps the agent's settings as JSON in agent.json inside the given folder. Laden falls back to
 * defaults when the file is missing, unreadable, not valid JSON or holds null, and Speichern
 * writes the whole object back through Ablage.Schreiben.
 */
using System.Text.Json;
using Altavel.Kern;
using Altavel.Kern.Aufzeichnung;

namespace Altavel.Agent;

/// <summary>Was sich der Dienst über Neustarts merkt: seinen Port und, als Arbeitsplatz, seinen Sammler.</summary>
public sealed class Agenteinstellungen
{
    /// <summary>
    /// Both ports default to Netz.Port when the file gives no value.
    /// </summary>
    public int Port { get; set; } = Netz.Port;
    public string? Sammler { get; set; }
    public int Sammlerport { get; set; } = Netz.Port;
    public string? Sammelcode { get; set; }
    /// <summary>Die schon eingelieferten Anrufdateien.</summary>
    public List<string> Geliefert { get; set; } = [];

    private static string Pfad(string ordner) => Path.Combine(ordner, "agent.json");

    public static Agenteinstellungen Laden(string ordner)
    {
        try { return File.Exists(Pfad(ordner)) ? JsonSerializer.Deserialize<Agenteinstellungen>(File.ReadAllText(Pfad(ordner))) ?? new() : new(); }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }

    public void Speichern(string ordner) => Ablage.Schreiben(Pfad(ordner), JsonSerializer.Serialize(this));
}
