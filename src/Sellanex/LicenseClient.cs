/*
 * Decides whether this machine holds a license bound to it. A machine code is hashed through
 * LicenseCodec from platform identifiers and cached for the process. On Windows these are a
 * registry value and a UUID printed by a system tool. On macOS it is a regex capture from a
 * command's output. Install normalizes, screens, verifies and atomically writes a license to
 * StorePath. IsLegacyAllowed reads it back through the same checks, and IsAllowed falls back to
 * OnlineLicenseStore.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Sellanex.Licensing;
using Microsoft.Win32;
using Localization;
namespace Sellanex;
public static class LicenseClient
{
    /// <summary>
    /// Set only after a successful computation, so a failed MachineCode call leaves it null and the
    /// next call retries.
    /// </summary>
    private static string? cached;
    public static string StorePath
    {
        get
        {
            // Outside Windows the file sits four segments below the user profile; on Windows it
            // sits two segments below LocalApplicationData.
            if (!OperatingSystem.IsWindows()) return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringTable.aa(), StringTable.aB(), StringTable.ab(), StringTable.aC());
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                StringTable.ac(),
                StringTable.aD());
        }
    }
    private static string Run(string file, params string[] args)
    {
        ProcessStartInfo psi = new(file)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (string arg in args) psi.ArgumentList.Add(arg);
        using Process process = Process.Start(psi)!;
        // Both streams are drained before waiting, so a child filling a redirected pipe cannot
        // stall until the timeout.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> error = process.StandardError.ReadToEndAsync();
        // After 15000 ms the whole process tree is killed, ignoring kill errors, and the call
        // throws.
        if (!process.WaitForExit(15000))
        {
            try { process.Kill(true); } catch { }
            throw new TimeoutException(StringTable.ad());
        }
        // A nonzero exit throws; captured stderr is never returned.
        if (process.ExitCode != 0) throw new InvalidOperationException(StringTable.aE());
        return output.GetAwaiter().GetResult().Trim();
    }
    public static string MachineCode()
    {
        if (cached is not null) 
            return cached;
        if (OperatingSystem.IsWindows())
        {
            using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? cryptography = hklm.OpenSubKey(StringTable.ae());
            string? guid = cryptography?.GetValue(StringTable.aF()) as string;
            // A missing subkey gives a null guid here, so both a missing key and a blank value
            // throw.
            if (string.IsNullOrWhiteSpace(guid)) throw new InvalidOperationException(StringTable.af());
            string wmic = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), StringTable.aG(), StringTable.ag(), StringTable.aH());
            string uuid = Run(wmic, StringTable.ah(), StringTable.aI(), StringTable.ai(), StringTable.aJ());
            // Run has already trimmed the output, and it must parse as a Guid.
            if (!Guid.TryParse(uuid, out _)) throw new InvalidOperationException(StringTable.aj());
            return cached = WindowsMachineCode(guid, uuid);
        }
        if (OperatingSystem.IsMacOS())
        {
            var match = Regex.Match(Run(StringTable.aK(), StringTable.ak(), StringTable.aL(), StringTable.al()), StringTable.aM());
            if (!match.Success) throw new InvalidOperationException(StringTable.am());
            return cached = MacMachineCode(match.Groups[1].Value);
        }
        throw new PlatformNotSupportedException(StringTable.aN());
    }
    /// <summary>
    /// Both parts are trimmed and upper-cased before hashing, so " ab " and "AB" give the same
    /// code.
    /// </summary>
    public static string WindowsMachineCode(string guid, string uuid) => StringTable.an() + LicenseCodec.Hash(StringTable.aO() + guid.Trim().ToUpperInvariant() + StringTable.d() + uuid.Trim().ToUpperInvariant());
    public static string MacMachineCode(string uuid) => StringTable.an() + LicenseCodec.Hash(StringTable.ao() + uuid.ToUpperInvariant());
    /// <summary>
    /// Text starting with the marker, after leading whitespace, is decoded as an install code. Any
    /// other text passes through unchanged.
    /// </summary>
    public static string NormalizeLicense(string text) => text.TrimStart().StartsWith(StringTable.aP(), StringComparison.Ordinal) ? LicenseCodec.ReadInstallCode(text) : text;
    public static bool IsLegacyAllowed()
    {
        try
        {
            if (!File.Exists(StorePath)) return false;
            string license = NormalizeLicense(File.ReadAllText(StorePath));
            RejectForbiddenLicensePayload(license);
            // Any exception from reading, parsing, screening, verification or MachineCode yields
            // false.
            LicenseCodec.Verify(
                license,
                StringTable.ap(),
                MachineCode());
            return true;
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// The online store is consulted only when the local file check fails.
    /// </summary>
    public static bool IsAllowed() => IsLegacyAllowed() || OnlineLicenseStore.IsAllowed();
    private static void RejectForbiddenLicensePayload(string license)
    {
        // The payload is Base64-encoded JSON; decoding or parse errors propagate to the caller.
        using var doc = System.Text.Json.JsonDocument.Parse(Convert.FromBase64String(LicenseCodec.Parse<SignedLicense>(license).Payload));
        // Any one of the three properties rejects the license, whatever its value.
        if (doc.RootElement.TryGetProperty(StringTable.I(), out _)
            || doc.RootElement.TryGetProperty(StringTable.P(), out _)
            || doc.RootElement.TryGetProperty(StringTable.K(), out _))
            throw new InvalidDataException(StringTable.aQ());
    }
    public static void RequireAllowed()
    {
        if (!IsAllowed()) throw new UnauthorizedAccessException(StringTable.aq());
    }
    public static void Install(string text)
    {
        string license = NormalizeLicense(text);
        RejectForbiddenLicensePayload(license);
        LicenseCodec.Verify(license, StringTable.ap(), MachineCode());
        // Verification runs first, so a rejected license never overwrites the stored file. macOS
        // stores the install-code form, which NormalizeLicense decodes on read.
        LicenseCodec.AtomicWrite(StorePath, OperatingSystem.IsMacOS() ? LicenseCodec.InstallCode(license) : license);
    }
}
