namespace Altavel.Kern;

/// <summary>Eine eigene Regel: Adressbereich (Muster) und der Anbieter, der dort sitzt.</summary>
public sealed class Anbieterregel
{
    public string Muster { get; set; } = "";

    public string Name { get; set; } = "";
}
