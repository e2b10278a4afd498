namespace Altavel.Kern;

/// <summary>Die Rolle eines eigenen Netzes; als Zahl in einstellungen.json.</summary>
public enum Netzrolle
{
    EigenesSystem,
    EigenesNetz,
    Anbieter,
}
