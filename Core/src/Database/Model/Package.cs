#nullable disable

namespace Core.Database.Model;

/// <summary>
/// The installed package: where the server is and the client credentials the service uses with it.
/// </summary>
public class Package
{
    public int Id { get; set; }
    public string FennoNoUrl { get; set; }
    public string ClientId { get; set; }
    public string Secret { get; set; }
    public string Scope { get; set; }
}
