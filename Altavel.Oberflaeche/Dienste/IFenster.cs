namespace Altavel.Oberflaeche.Dienste;

/// <summary>Die Steuerung über die Bedienoberfläche hinaus.</summary>
public interface IFenster
{
    /// <summary>Den Sonden-Agenten beenden.</summary>
    void Beenden();

    /// <summary>Im <i>Standard</i>-Browser öffnen.</summary>
    void SeiteOeffnen(string url);

    /// <summary>Einen Pfad im zugehörigen Programm öffnen.</summary>
    void DateiOeffnen(string pfad);
}
