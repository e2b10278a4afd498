using System.Diagnostics.CodeAnalysis;

namespace Altavel.Kern;

/// <summary>
/// Ein SIP-Statuscode wie er in der Ursache-Leiste angezeigt wird,
/// inklusive Einordnung in die Ursachen-Klasse.
/// </summary>
/// <param name="Number">
/// Die dreistellige Zahl, oder <c>null</c> bei Anfragen, die keine solche tragen
/// (BYE, CANCEL).
/// </param>
/// <param name="Token">Der Text in der Statuszeile, etwa <c>180</c> oder <c>BYE</c>.</param>
/// <param name="Name">Der eigentliche Reason-Phrase, etwa <c>Ringing</c> oder <c>Busy Here</c>.</param>
/// <param name="Class">Die Ursachen-Klasse, siehe <see cref="SipReasonClass"/>.</param>
[ExcludeFromCodeCoverage]
public sealed record SipCode(
    int? Number,
    string Token,
    string Name,
    SipReasonClass Class)
{
    /// <summary>
    /// Die Zeile entsprechend der Nummer voran: <c>180 Ringing</c>, bei BYE
    /// schlicht <c>BYE</c>.
    /// </summary>
    public string Display => Number is { } n ? $"{n} {Name}" : Name;
}

/// <summary>
/// Der Katalog der Statuscodes, die die Leiter kennt und in der
/// Ursache-Leiste auszugeben weiß.
/// </summary>
/// <remarks>
/// Beschriftung folgt RFC 3261; 422 aus der Session-Timer-Erweiterung RFC 4028.
/// </remarks>
public static class SipCodes
{
    /// <summary>
    /// Each code is listed exactly once, so All holds every entry. BYE and CANCEL carry no number
    /// and count as normal call endings. The comment groups show which class each code belongs to.
    /// Because All sorts by class, the order of the lines here does not affect the display. A new
    /// code only needs a line with the right class. Note that 606 and 406 share the name "Not
    /// Acceptable" but fall in different classes. So when looking up a code, use Number or Token,
    /// never Name.
    /// </summary>
    static readonly SipCode[] Katalog =
    [
        new(null, "BYE",    "BYE",    SipReasonClass.Normal),
        new(null, "CANCEL", "CANCEL", SipReasonClass.Normal),
        new(487,  "487", "Request Terminated", SipReasonClass.Normal),

        // Teilnehmer / Gegenstelle.
        new(404, "404", "Not Found",                       SipReasonClass.Subscriber),
        new(410, "410", "Gone",                            SipReasonClass.Subscriber),
        new(480, "480", "Temporarily Unavailable",         SipReasonClass.Subscriber),
        new(484, "484", "Address Incomplete",              SipReasonClass.Subscriber),
        new(486, "486", "Busy Here",                       SipReasonClass.Subscriber),
        new(600, "600", "Busy Everywhere",                 SipReasonClass.Subscriber),
        new(603, "603", "Decline",                         SipReasonClass.Subscriber),
        new(604, "604", "Does Not Exist Anywhere",         SipReasonClass.Subscriber),
        new(606, "606", "Not Acceptable",                  SipReasonClass.Subscriber),

        // Infrastruktur.
        new(400, "400", "Bad Request",                     SipReasonClass.Infrastructure),
        new(401, "401", "Unauthorized",                    SipReasonClass.Infrastructure),
        new(402, "402", "Payment Required",                SipReasonClass.Infrastructure),
        new(403, "403", "Forbidden",                       SipReasonClass.Infrastructure),
        new(405, "405", "Method Not Allowed",              SipReasonClass.Infrastructure),
        new(406, "406", "Not Acceptable",                  SipReasonClass.Infrastructure),
        new(407, "407", "Proxy Authentication Required",   SipReasonClass.Infrastructure),
        new(408, "408", "Request Timeout",                 SipReasonClass.Infrastructure),
        new(413, "413", "Request Entity Too Large",        SipReasonClass.Infrastructure),
        new(415, "415", "Unsupported Media Type",          SipReasonClass.Infrastructure),
        new(416, "416", "Unsupported URI Scheme",          SipReasonClass.Infrastructure),
        new(420, "420", "Bad Extension",                   SipReasonClass.Infrastructure),
        new(421, "421", "Extension Required",              SipReasonClass.Infrastructure),
        new(422, "422", "Session Interval Too Small",      SipReasonClass.Infrastructure),
        new(423, "423", "Interval Too Brief",              SipReasonClass.Infrastructure),
        new(481, "481", "Call/Transaction Does Not Exist", SipReasonClass.Infrastructure),
        new(482, "482", "Loop Detected",                   SipReasonClass.Infrastructure),
        new(483, "483", "Too Many Hops",                   SipReasonClass.Infrastructure),
        new(485, "485", "Ambiguous",                       SipReasonClass.Infrastructure),
        new(488, "488", "Not Acceptable Here",             SipReasonClass.Infrastructure),
        new(489, "489", "Bad Event",                       SipReasonClass.Infrastructure),
        new(491, "491", "Request Pending",                 SipReasonClass.Infrastructure),
        new(493, "493", "Undecipherable",                  SipReasonClass.Infrastructure),
        new(500, "500", "Server Internal Error",           SipReasonClass.Infrastructure),
        new(501, "501", "Not Implemented",                 SipReasonClass.Infrastructure),
        new(502, "502", "Bad Gateway",                     SipReasonClass.Infrastructure),
        new(503, "503", "Service Unavailable",             SipReasonClass.Infrastructure),
        new(504, "504", "Server Time-out",                 SipReasonClass.Infrastructure),
        new(505, "505", "Version Not Supported",           SipReasonClass.Infrastructure),
        new(513, "513", "Message Too Large",               SipReasonClass.Infrastructure),
        new(580, "580", "Precondition Failure",            SipReasonClass.Infrastructure),
    ];

    /// <summary>Alle bekannten Codes, nach Ursachen-Klasse und Nummer sortiert.</summary>
    public static IReadOnlyList<SipCode> All { get; } = Katalog
        .OrderBy(c => (int)c.Class)
        .ThenBy(c => c.Number ?? 0)
        .ToList();
}
