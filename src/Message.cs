using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElleTra;

/// <summary>Every message of the relay protocol; each type uses only some of the fields.</summary>
public record Message(string Type)
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public bool? Unattended { get; init; }
    public string? Password { get; init; }
    public string? Secret { get; init; }
    public string? Name { get; init; }
    public string? Id { get; init; }
    public bool? Control { get; init; }
    public MonitorInfo[]? Monitors { get; init; }
    public int? Index { get; init; }
    public byte[]? Data { get; init; }
    public double? X { get; init; }
    public double? Y { get; init; }
    public string? Button { get; init; }
    public bool? Down { get; init; }
    public int? Delta { get; init; }
    public int? Key { get; init; }
    public string? Text { get; init; }
}
