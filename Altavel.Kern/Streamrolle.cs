namespace Altavel.Kern;

/// <summary>Richtung eines Streams im Anruf; die Zahl dient als Streamnummer.</summary>
public enum Streamrolle
{
    KundeZumServer = 1,
    ServerZumKunden,
    ServerZumAgenten,
    AgentZumServer,
}
