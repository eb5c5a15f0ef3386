namespace Sellanex;

using System.Text.RegularExpressions;

public sealed class OnlineServiceConfig
{
    public string ServiceId { get; set; } = "";
    public string LicenseApiUrl { get; set; } = "";
    public string UpdateManifestUrl { get; set; } = "";
    public bool ActivationConfigured => !string.IsNullOrWhiteSpace(ServiceId) && !string.IsNullOrWhiteSpace(LicenseApiUrl);
    public bool UpdatesConfigured => !string.IsNullOrWhiteSpace(UpdateManifestUrl);

    public static OnlineServiceConfig Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "service-config.json");
        if (!File.Exists(path)) return new OnlineServiceConfig();
        var info = new FileInfo(path);
        if (info.Length > 8*1024) throw new InvalidDataException("Corrupted local service configuration.");
        var cfg = System.Text.Json.JsonSerializer.Deserialize<OnlineServiceConfig>(File.ReadAllText(path)) ?? throw new InvalidDataException("Corrupted local service configuration.");
        cfg.Validate();
        return cfg;
    }

    public void Validate()
    {
        // Empty fields are allowed. A non-empty ServiceId must be 3 to 80 letters, digits,
        // underscores or hyphens, and a license API URL must have no query string and needs a
        // ServiceId.
        if (!string.IsNullOrWhiteSpace(ServiceId) && !Regex.IsMatch(ServiceId, "^[A-Za-z0-9_-]{3,80}$")) throw new InvalidDataException("Corrupted service configuration.");
        if (!string.IsNullOrWhiteSpace(LicenseApiUrl))
        {
            var uri = ValidateHttps(LicenseApiUrl);
            if (uri.Query.Length != 0) throw new InvalidDataException("Corrupted service configuration.");
            if (string.IsNullOrWhiteSpace(ServiceId)) throw new InvalidDataException("The service identity is incomplete.");
        }
        if (UpdatesConfigured) ValidateHttps(UpdateManifestUrl);
    }
    public static Uri ValidateHttps(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 ||
            (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.Host == "127.0.0.1" && value.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))))
            throw new InvalidDataException("External endpoints must use HTTPS, except for a local development API.");
        return uri;
    }
}
