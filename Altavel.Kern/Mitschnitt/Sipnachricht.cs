namespace Altavel.Kern.Mitschnitt;

/// <summary>Eine SIP-Nachricht aus dem Mitschnitt, mit ihrem SDP.</summary>
public sealed class Sipnachricht
{
    public int Rahmen { get; set; }
    public double Epoche { get; set; }
    public string Quelle { get; set; } = "";
    public string Ziel { get; set; } = "";
    public int Quellport { get; set; }
    public int Zielport { get; set; }
    /// <summary>Die Methode einer Anfrage; leer bei Antworten.</summary>
    public string Methode { get; set; } = "";
    /// <summary>Der Status einer Antwort; leer bei Anfragen.</summary>
    public string Status { get; set; } = "";
    public string CallId { get; set; } = "";
    public string VonNutzer { get; set; } = "";
    public string AnNutzer { get; set; } = "";
    /// <summary>Die URI aus From, etwa sip:100@10.0.0.1:5060.</summary>
    public string VonAdresse { get; set; } = "";
    public string AnAdresse { get; set; } = "";
    public string UserAgent { get; set; } = "";
    public string CSeq { get; set; } = "";
    public string Reason { get; set; } = "";
    /// <summary>Die ganze Nachricht als Text.</summary>
    public string Text { get; set; } = "";
    public Sdpinhalt? Sdp { get; set; }
    /// <summary>Die TLS-Fassung, über die die Nachricht kam; leer ohne TLS.</summary>
    public string Verschluesselung { get; set; } = "";
    public bool Websocket { get; set; }
}
