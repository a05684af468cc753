namespace TorsaRa.Core.Model;

/// <summary>
/// One call of the call log.
/// </summary>
public class CallRegistered
{
    public string Identifier { get; set; }

    public string LocalUri { get; set; }

    public string RemoteUri { get; set; }

    public DateTime DateStart { get; set; }

    public DateTime? DateEnd { get; set; }

    public bool Incoming { get; set; }

    public bool Missed { get; set; }
}
