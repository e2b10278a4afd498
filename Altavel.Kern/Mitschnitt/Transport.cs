namespace Altavel.Kern.Mitschnitt;

/// <summary>Transport eines Pakets.</summary>
public enum Transport
{
    Udp,
    Tcp,
}
