/*
 * Declares asynchronous selection dialogs for files, folders and save targets, each returning
 * paths as strings.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Altavel.Oberflaeche.Dienste;

public interface IDateiwahl
{
    /// <summary>
    /// Only this call yields a list, so several recordings may be chosen.
    /// </summary>
    Task<IReadOnlyList<string>> MitschnitteWaehlenAsync();

    Task<string?> LizenzWaehlenAsync();

    /// <summary>Ein Speicherziel abfragen.</summary>
    Task<string?> SpeichernAsync(string vorschlag, string art);

    /// <summary>Einen Schlüssel abfragen.</summary>
    Task<string?> SchluesselWaehlenAsync(bool serverschluessel);

    /// <summary>Einen Ordner wählen.</summary>
    Task<string?> OrdnerWaehlenAsync();

    Task<string?> CsvWaehlenAsync();
}
