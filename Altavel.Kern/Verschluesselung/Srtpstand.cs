namespace Altavel.Kern.Verschluesselung;

/// <summary>Wie es um die Entschlüsselung eines SRTP-Stroms (einer SSRC) steht.</summary>
public sealed class Srtpstand
{
    public bool Entschluesselt { get; set; }

    /// <summary>Die Suite, mit der entschlüsselt wurde; leer, solange keine passt.</summary>
    public string Suite { get; set; } = "";
}
