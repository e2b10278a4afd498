/*
 * Network adapter: its Id, a display name and comma-separated addresses.
 */
namespace Altavel.Kern.Aufzeichnung;

public sealed record Netzkarte(string Kennung, string Name, string Adressen);
