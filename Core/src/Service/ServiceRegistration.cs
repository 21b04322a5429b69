/*
 * Holds one service registry entry, with the lower-case JSON names used when ServiceRegisterer
 * serializes it for the cli.bat call.
 */
using Newtonsoft.Json;

namespace Core.Service;

public class ServiceRegistration
{
    [JsonProperty("name")]
    public string Name { get; set; }
    
    [JsonProperty("reference")]
    public string Reference { get; set; }
    
    [JsonProperty("description")]
    public string Description { get; set; }
    
    [JsonProperty("scheme")]
    public string Scheme { get; set; }
    
    [JsonProperty("hostname")]
    public string Hostname { get; set; }
    
    [JsonProperty("port")]
    public int Port { get; set; }
    
    [JsonProperty("private")]
    public bool Private { get; set; }
    
    [JsonProperty("url")]
    public string Url { get; set; }
    
    /// <summary>
    /// Written as its enum name, such as "Tcp", because the serializer is given a
    /// StringEnumConverter.
    /// </summary>
    [JsonProperty("type")]
    public ProtocolType Type { get; set; }
    
    [JsonProperty("tags")]
    public string Tags { get; set; }
    
    [JsonProperty("secured")]
    public bool Secured { get; set; }
}
