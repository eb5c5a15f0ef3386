/*
 * Gates use of an encrypted studio assembly behind a verified, time-limited grant, then builds its
 * window. PrepareAsync lets one caller in at a time and checks the package metadata and ciphertext
 * stored beside the executable. It then gets a grant from the protected local cache or, failing
 * that, from the online service, decrypts the engine with the grant key and loads it into the
 * default load context. The static fields carry state between calls: the loaded assembly, the
 * grant expiry and the last clock reading accepted. PrepareAsync and CreateStudioWindow both
 * compare that reading with the current time. CreateStudioWindow works only after a successful
 * PrepareAsync and before the grant expires.
 */
using System.Reflection;
using System.Runtime.Loader;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Controls;
using Grants;
using Sellanex.Licensing;

namespace Sellanex;

public static class EngineHost
{
    private const string LicensePublicKey = "YOUR_LICENSE_PUBLIC_KEY";
    /// <summary>
    /// One-slot semaphore, so the body of PrepareAsync never runs in two callers at once.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static Assembly? studioAssembly;
    /// <summary>
    /// lastSeenUtc is the latest accepted clock reading, and a later call that sees an earlier time
    /// throws ClockTamperException. grantValidUntil is the expiry of the grant that last prepared
    /// the engine, and a repeat PrepareAsync before that time returns early.
    /// </summary>
    private static DateTimeOffset lastSeenUtc, grantValidUntil;
    public static string LastCacheStatus { get; private set; } = "No verified local cache has been trusted yet.";

    /// <summary>
    /// Maps the running OS and process architecture to the platform identifier passed to
    /// package.Validate. Only the two combinations below are accepted, and anything else throws.
    /// </summary>
    private static string GetRuntimeId()
    {
        if (OperatingSystem.IsWindows() && RuntimeInformation.ProcessArchitecture == Architecture.X64) return "win-x64";
        if (OperatingSystem.IsMacOS() && RuntimeInformation.ProcessArchitecture == Architecture.Arm64) return "osx-arm64";
        throw new PlatformNotSupportedException("Sellanex online studio supports Windows x64 and macOS arm64.");
    }

    /// <summary>
    /// Joins a fixed tag, the service id, the machine code and the package identity fields with
    /// '|', then hashes the UTF-8 bytes. A new package version or a different machine therefore
    /// reads a different cache entry. SecureGrantCache rejects any key that is not 64 lowercase hex
    /// characters.
    /// </summary>
    internal static string ComputeBindingHash(string serviceId, string machineCode, EnginePackage package) => EnginePackage.Hash(System.Text.Encoding.UTF8.GetBytes(string.Join("|", "sellanex-engine-grant-v1", serviceId, machineCode, package.EngineId, package.Version, package.Platform, package.PackageSha256)));

    /// <summary>
    /// A null cache or a default LastSeenUtc counts as no cache. A clock earlier than the stored
    /// LastSeenUtc is reported as tampering. After parsing, the stored LastSeenUtc must fall in
    /// [ValidFrom minus 5 minutes, ValidUntil), so with ValidFrom 10:00 a value of 09:55 passes and
    /// 09:54 fails. The grant is disposed before throwing because the caller never receives it.
    /// </summary>
    internal static VerifiedGrant ValidateGrant(EngineCachedGrant? cached, string publicKey, string machineCode, string serviceId, EnginePackage package, DateTimeOffset now)
    {
        if (cached == null || cached.LastSeenUtc == default) throw new UnauthorizedAccessException("No verified local activation cache exists.");
        if (now < cached.LastSeenUtc) throw new ClockTamperException();
        var grant = GrantVerifier.ParseLicense(cached.Envelope, publicKey, machineCode, serviceId, package, cached.Nonce, now);
        if (cached.LastSeenUtc < grant.ValidFrom.AddMinutes(-5) || cached.LastSeenUtc >= grant.ValidUntil) { grant.Dispose(); throw new UnauthorizedAccessException("No verified local activation cache exists."); }
        return grant;
    }

    public static async Task PrepareAsync(CancellationToken token = default)
    {
        // Awaited before the try, so the finally releases the gate only after it was acquired.
        // Cancellation while waiting throws without a release.
        await Gate.WaitAsync(token);
        // Declared outside the try so the finally can dispose the grant and zero the decrypted
        // engine and cache bytes on every exit path.
        VerifiedGrant? grant = null; byte[]? cacheBytes = null; byte[]? engineBytes = null;
        try
        {
            LicenseClient.RequireAllowed();
            // Fast path: with an assembly loaded and the grant unexpired, only the last-seen time
            // moves forward. A clock behind the last accepted reading throws first.
            var now = DateTimeOffset.UtcNow; if (studioAssembly != null && now < lastSeenUtc) throw new ClockTamperException(); if (studioAssembly != null && now < grantValidUntil) { lastSeenUtc = now; return; }
            var runtimeId = GetRuntimeId(); var metadataPath = Path.Combine(AppContext.BaseDirectory, "sellanex-engine.json"); var enginePath = Path.Combine(AppContext.BaseDirectory, "sellanex-engine.bin");
            // Metadata over 8192 bytes is rejected before it is read or parsed.
            if (!File.Exists(metadataPath) || new FileInfo(metadataPath).Length > 8192) throw new InvalidDataException("Invalid engine package metadata.");
            // Repeated property names are checked on the raw document, so such a file is rejected
            // rather than deserialised.
            EnginePackage package; using (var metadata = JsonDocument.Parse(await File.ReadAllTextAsync(metadataPath, token))) { GrantVerifier.ValidateUniqueNames(metadata.RootElement); package = JsonSerializer.Deserialize<EnginePackage>(metadata.RootElement) ?? throw new InvalidDataException("invalid"); }
            package.Validate(runtimeId);
            // The ciphertext size must equal the declared size exactly, which rejects truncated
            // files before they are read in full.
            if (!File.Exists(enginePath) || new FileInfo(enginePath).Length != package.Bytes) throw new InvalidDataException("Incomplete engine.");
            var cipher = await File.ReadAllBytesAsync(enginePath, token); package.ValidateCipher(cipher);
            var config = OnlineServiceConfig.Load(); config.Validate(); if (!config.ActivationConfigured) throw new InvalidOperationException("Online license server has not been configured.");
            var machineCode = LicenseClient.MachineCode();
            var cacheKey = ComputeBindingHash(config.ServiceId, machineCode, package);
            var cache = new SecureGrantCache(); EngineCachedGrant? cached = null;
            // Try the cached grant first.
            if (cache.TryRead(cacheKey, out cacheBytes))
            {
                // Any failure while parsing or validating the cached entry, other than clock
                // tampering, drops and deletes the entry, and control falls through to online
                // activation. ClockTamperException is rethrown, so a backward clock stops
                // preparation instead of triggering a fresh grant. The raw cache bytes are zeroed
                // however the block exits.
                try
                {
                    using var cachedDocument = JsonDocument.Parse(cacheBytes!, default); GrantVerifier.ValidateUniqueNames(cachedDocument.RootElement);
                    cached = JsonSerializer.Deserialize<EngineCachedGrant>(cachedDocument.RootElement);
                    grant = ValidateGrant(cached, LicensePublicKey, machineCode, config.ServiceId, package, DateTimeOffset.UtcNow);
                }
                catch (ClockTamperException) { throw; } catch { cached = null; cache.Remove(cacheKey); }
                finally { CryptographicOperations.ZeroMemory(cacheBytes); cacheBytes = null; }
            }
            // No usable cached grant, so one is requested online. That request first needs a
            // device session, either refreshed or newly activated.
            if (grant == null)
            {
                using var activator = new OnlineLicenseClient(config, null);
                OnlineLicenseState? state = null;
                // A missing or unreadable stored session is treated as absent.
                try { state = OnlineLicenseStore.Read(); } catch { }
                var refreshable = false;
                if (state != null)
                {
                    try
                    {
                        // Only a state that passes validation and holds a refresh token is
                        // refreshed. A validation failure falls through to the legacy path.
                        OnlineLicenseStore.ValidateState(state, config, machineCode, LicensePublicKey, DateTimeOffset.UtcNow);
                        refreshable = !string.IsNullOrEmpty(state.RefreshToken);
                    }
                    catch { }
                }
                // A valid stored session is refreshed; otherwise the legacy license activates a new one.
                if (refreshable)
                {
                    await OnlineLicenseStore.RefreshAsync(token);
                    state = OnlineLicenseStore.Read();
                }
                else
                {
                    // The legacy path verifies the stored signed license for this machine and
                    // re-serialises it with fields included. It then exchanges it for a new online
                    // session, which is installed and read back.
                    if (!LicenseClient.IsLegacyAllowed()) throw new UnauthorizedAccessException("Online session expired. Open the activation page to sign in again.");
                    var license = LicenseClient.NormalizeLicense(await File.ReadAllTextAsync(LicenseClient.StorePath, token));
                    LicenseCodec.Verify(license, LicensePublicKey, machineCode);
                    license = JsonSerializer.Serialize(LicenseCodec.Parse<SignedLicense>(license), new JsonSerializerOptions { IncludeFields = true });
                    OnlineLicenseStore.Install(await activator.ActivateAsync(license, machineCode, runtimeId, token), config);
                    state = OnlineLicenseStore.Read();
                }
                // A fresh 16-byte random nonce is sent with the package request and checked again
                // when the returned envelope is parsed. It is also cached so ValidateGrant can
                // repeat that check later.
                var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
                var envelope = await activator.PostPackageAsync(package, state!.RefreshToken, machineCode, nonce, token);
                grant = GrantVerifier.ParseLicense(envelope, LicensePublicKey, machineCode, config.ServiceId, package, nonce, DateTimeOffset.UtcNow);
                cached = new EngineCachedGrant { Envelope = envelope, Nonce = nonce, LastSeenUtc = DateTimeOffset.UtcNow };
            }
            // Final cancellation and permission check before anything is decrypted.
            token.ThrowIfCancellationRequested(); LicenseClient.RequireAllowed();
            engineBytes = package.Decrypt(cipher, grant.Key);
            // The assembly is loaded at most once per process, because the default context never
            // unloads it; later calls only renew the expiry and the cache. It must have the
            // expected name and window type before it is kept.
            if (studioAssembly == null) { using var stream = new MemoryStream(engineBytes, false); var assembly = AssemblyLoadContext.Default.LoadFromStream(stream); if (assembly.GetName().Name != "Sellanex.Studio" || assembly.GetType("Sellanex.StudioWindow", false) == null) throw new InvalidDataException("invalid"); studioAssembly = assembly; }
            grantValidUntil = grant.ValidUntil;
            // Re-cache with fresh timestamp.
            lastSeenUtc = cached!.LastSeenUtc = DateTimeOffset.UtcNow;
            cacheBytes = JsonSerializer.SerializeToUtf8Bytes(cached);
            // A failed cache write does not fail preparation; the engine stays loaded and only the
            // status text differs.
            LastCacheStatus = cache.TryWrite(cacheKey, cacheBytes) ? "Online signature and device session refreshed; local session cache updated." : "Online signature and device session refreshed; the secure cache is temporarily unavailable.";
        }
        finally { grant?.Dispose(); if (engineBytes != null) CryptographicOperations.ZeroMemory(engineBytes); if (cacheBytes != null) CryptographicOperations.ZeroMemory(cacheBytes); Gate.Release(); }
    }

    /// <summary>Creates the studio window once an engine has been prepared and its grant is still valid.</summary>
    public static Window CreateStudioWindow()
    {
        LicenseClient.RequireAllowed();
        // Same backward-clock check as PrepareAsync, then it needs a loaded assembly and an
        // unexpired grant. Each successful call advances lastSeenUtc.
        var now = DateTimeOffset.UtcNow; if (now < lastSeenUtc) throw new ClockTamperException(); if (studioAssembly == null || now >= grantValidUntil) throw new UnauthorizedAccessException("Prepare an online-issued engine first.");
        lastSeenUtc = now; return Activator.CreateInstance(studioAssembly.GetType("Sellanex.StudioWindow", true)!) as Window ?? throw new InvalidDataException("invalid");
    }
}
