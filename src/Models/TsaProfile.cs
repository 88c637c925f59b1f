using System.Text.Json.Serialization;

namespace XmlSigner.Models;

/// <summary>
/// TSA server profil (RFC 3161).
/// </summary>
public class TsaProfile
{
    /// <summary>
    /// Name and Url default to empty strings, so they are not null when absent from JSON.
    /// </summary>
    public string  Name     { get; set; } = "";
    public string  Url      { get; set; } = "";
    public string? Username { get; set; }
    public string? Password { get; set; }

    /// <summary>True ako ovaj profil dolazi isključivo iz ugrađene liste (AppSettings).</summary>
    [JsonIgnore]
    public bool IsBuiltIn { get; init; }
}
