namespace Altavel.Kern;

/// Role of a number within the connection along which it turned up.
public enum CallNumberRole
{
    /// Calling number (From).
    Origination,
    /// Called number (To).
    Destination,
    /// 'phone-number' during logon/authentication.
    Credential,
}

/// <summary>
/// A number found on a connection, labelled with the role in which it appeared.
/// </summary>
public sealed class CallNumberRef
{
    public string Number { get; init; } = "";
    public CallNumberRole Role { get; init; }
    /// Display text for hops and ComboBox, e.g. 'Origination: 1234567'.
    public string Display => Role switch
    {
        CallNumberRole.Origination => $"Origination: {Number}",
        CallNumberRole.Destination => $"Destination: {Number}",
        _ => Number,
    };
}
