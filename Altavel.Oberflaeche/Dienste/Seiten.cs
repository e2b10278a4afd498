namespace Altavel.Oberflaeche.Dienste;

/// <summary>Eine aufrufbare Seite der Bedienoberfläche.</summary>
public enum Seite
{
    /// <summary>
    /// Members take implicit values from zero in declaration order, so inserting or reordering one
    /// changes every stored numeric value after it.
    /// </summary>
    Dateien,
    Uebersicht,
    Richtung,
    Anruf,
    Sip,
    Rtp,
    Aufzeichnung,
    Agenten,
    Schluessel,
    Verbindungen,
    Einstellungen,
}

/// <summary>Zählweise für die Anruf- und Äquivalenzansichten.</summary>
public enum Zaehlweise
{
    Anrufe,
    Richtungen,
}

/// <summary>Wozu diese Bedienoberfläche gedacht ist.</summary>
public enum Agentenrolle
{
    DieserPc,
    Server,
    Arbeitsplatz,
}
