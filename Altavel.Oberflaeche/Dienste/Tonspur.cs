/*
 * Immutable record pairing a title with a path and an address.
 */
namespace Altavel.Oberflaeche.Dienste;

public sealed record Tonspur(string Titel, string Pfad, string Adresse);
