using System.Text.Json.Serialization;

namespace Sellanex;

internal sealed class EngineCachedGrant
{
    public string Envelope { get; set; }
    public string? Nonce { get; set; }
    public DateTimeOffset LastSeenUtc { get; set; }
}
