/*
 * Keeps the online license as JSON beside the offline store and ties it to the current service
 * configuration. Activation and refresh get a license from the online client, verify it for this
 * machine and service, then save fresh state. Deactivation and a denied refresh delete the stored
 * files. IsAllowed reads, binds and verifies the stored state and turns any failure into false. It
 * also advances LastSeenUtc, which ValidateState uses to reject a clock set back more than five
 * minutes.
 */
namespace Sellanex;
using Sellanex.Licensing;
using Grants;

public static class OnlineLicenseStore
{
    public static string StorePath => Path.Combine(Path.GetDirectoryName(LicenseClient.StorePath)!, "external-license.json");
    public static OnlineLicenseState? Read()
    {
        if (!File.Exists(StorePath)) return null;
        var info = new FileInfo(StorePath);
        // Files over 64 KiB are refused before reading. A file holding JSON null yields null,
        // which Bind rejects.
        if (info.Length > 64*1024) throw new InvalidDataException("Corrupted local external licence.");
        return System.Text.Json.JsonSerializer.Deserialize<OnlineLicenseState>(File.ReadAllText(StorePath));
    }
    static void Bind(OnlineLicenseState? state, OnlineServiceConfig cfg)
    {
        // The state must name the same service id and API URL, with trailing slashes trimmed the
        // same way Install records it.
        if (!cfg.ActivationConfigured || state == null || state.ServiceId != cfg.ServiceId || state.ApiUrl != cfg.LicenseApiUrl.TrimEnd('/'))
            throw new UnauthorizedAccessException("The licence was not issued for this service configuration.");
    }
    public static OnlineLicenseClaims ValidateState(OnlineLicenseState state, OnlineServiceConfig config, string machine, string publicKey, DateTimeOffset now)
    {
        Bind(state, config);
        // Five minutes of slack absorb small clock corrections. With LastSeenUtc at 12:00, 11:55
        // passes and 11:54 throws.
        if (now < state.LastSeenUtc.AddMinutes(-5)) throw new UnauthorizedAccessException("System time moved backwards. Restore a trusted clock before licence validation.");
        return OnlineLicenseClient.Verify(state.License, publicKey, machine, config.ServiceId, now);
    }
    public static bool IsAllowed()
    {
        try
        {
            var cfg = OnlineServiceConfig.Load(); var state = Read(); Bind(state, cfg);
            var now = DateTimeOffset.UtcNow;
            ValidateState(state, cfg, LicenseClient.MachineCode(), OnlineLicenseClient.PublicKey, now);
            // Saves only when more than 30 minutes have passed, which limits disk writes while
            // still moving the backward-clock reference forward.
            if (now > state!.LastSeenUtc.AddMinutes(30)) { state.LastSeenUtc = now; Save(state); }
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// AtomicWrite leaves the previous file at .bak; it is deleted here so only the current state
    /// remains. Outside Windows the file is limited to owner read and write.
    /// </summary>
    static void Save(OnlineLicenseState state)
    {
        LicenseCodec.AtomicWrite(StorePath, System.Text.Json.JsonSerializer.Serialize(state));
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(StorePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        var backup = StorePath + ".bak";
        if (File.Exists(backup)) File.Delete(backup);
    }
    public static void Install(OnlineActivation activation, OnlineServiceConfig config)
    {
        // Verification runs before saving, so a license that fails it never replaces the stored
        // state.
        OnlineLicenseClient.Verify(activation.License, OnlineLicenseClient.PublicKey, LicenseClient.MachineCode(), config.ServiceId, DateTimeOffset.UtcNow);
        Save(new OnlineLicenseState{ServiceId=config.ServiceId,ApiUrl=config.LicenseApiUrl.TrimEnd('/'),License=activation.License,RefreshToken=activation.RefreshToken,LastSeenUtc=DateTimeOffset.UtcNow,RefreshedUtc=DateTimeOffset.UtcNow});
    }
    public static async Task ActivateAsync(string code, CancellationToken cancellation = default)
    {
        var cfg = OnlineServiceConfig.Load();
        using var client = new OnlineLicenseClient(cfg);
        Install(await client.ActivateAsync(code, LicenseClient.MachineCode(), OperatingSystem.IsWindows() ? "Windows" : "Linux", cancellation), cfg);
    }

    public static async Task RefreshAsync(CancellationToken cancellation = default)
    {
        var cfg = OnlineServiceConfig.Load();
        var state = Read(); Bind(state, cfg);
        using var client = new OnlineLicenseClient(cfg);
        // Only a denial from the service clears the stored license. Other failures propagate and
        // leave the files in place.
        try { Install(await client.RefreshAsync(state!.RefreshToken, LicenseClient.MachineCode(), cancellation), cfg); }
        catch (OnlineLicenseDeniedException) { Clear(); throw; }
    }

    public static async Task DeactivateAsync(CancellationToken cancellation = default)
    {
        var cfg = OnlineServiceConfig.Load();
        var state = Read(); Bind(state, cfg);
        using var client = new OnlineLicenseClient(cfg);
        // Local files are cleared only after the service call returns without throwing.
        await client.DeactivateAsync(state!.RefreshToken, LicenseClient.MachineCode(), cancellation);
        Clear();
    }

    public static void Clear()
    {
        foreach (var path in new[] { StorePath, StorePath + ".bak" })
            if (File.Exists(path)) File.Delete(path);
    }
}
