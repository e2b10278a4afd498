namespace Altavel.Kern;

/// <summary>Meldet den Fortschritt einer langen Arbeit: Text und Prozent.</summary>
public delegate void ProgressReporter(string text, int prozent);
