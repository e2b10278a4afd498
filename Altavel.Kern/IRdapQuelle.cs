namespace Altavel.Kern;

/// <summary>Holt eine RDAP-Antwort; null, wenn keine kommt.</summary>
public interface IRdapQuelle
{
    Task<string?> HolenAsync(Uri adresse, CancellationToken abbruch);
}
