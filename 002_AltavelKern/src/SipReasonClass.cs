namespace Altavel.Kern;

/// <summary>Who a SIP final answer speaks about: a normal end, the subscriber, or the network.</summary>
public enum SipReasonClass
{
    Normal,
    Subscriber,
    Infrastructure,
}
