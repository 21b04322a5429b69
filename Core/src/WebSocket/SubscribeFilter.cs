/*
 * Filter serialized as param, op and value; the operator is fixed at "=" and has no setter, so
 * every filter tests equality.
 */
using Newtonsoft.Json;

namespace Core.WebSocket;
public class SubscribeFilter
{
    public SubscribeFilter(string parameter, object value)
    {
        Parameter = parameter;
        Value = value;
    }

    [JsonProperty("param")]
    public string Parameter { get; }

    [JsonProperty("op")]
    public string Operator { get; } = "=";

    [JsonProperty]
    public object Value { get; }
}
