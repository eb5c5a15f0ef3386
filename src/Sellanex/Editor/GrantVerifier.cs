using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Sellanex;
using Sellanex.Licensing;

namespace Grants;

internal sealed class VerifiedGrant : IDisposable
{
    internal byte[]? Key;
    internal DateTimeOffset ValidFrom, ValidUntil;
    public void Dispose() { if (Key != null) CryptographicOperations.ZeroMemory(Key); Key = null; }
}

internal static class GrantVerifier
{
    private static string RequireString(JsonElement element, string name, int maxLength = 2048)
    {
        if (element.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String && property.GetString() is { Length: > 0 } value &&
            value.Length <= maxLength) return value;
        throw new InvalidDataException(Localization.StringTable.f());
    }
    internal static void ValidateUniqueNames(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object) { var names = new HashSet<string>(StringComparer.Ordinal); foreach (var property in element.EnumerateObject()) { if (!names.Add(property.Name)) throw new InvalidDataException(Localization.StringTable.G()); ValidateUniqueNames(property.Value); } }
        else if (element.ValueKind == JsonValueKind.Array) foreach (var item in element.EnumerateArray()) ValidateUniqueNames(item);
    }
    internal static VerifiedGrant ParseLicense(string envelope, string publicKeyXml, string machine, string account, EnginePackage package, string nonce, DateTimeOffset now)
    {
        LicenseCodec.Machine(machine);
        if (envelope is not { Length: <= 32768 } || string.IsNullOrEmpty(nonce)) throw new InvalidDataException(Localization.StringTable.f());
        var nonceBytes = Convert.FromBase64String(nonce);
        if (nonceBytes.Length != 16 || Convert.ToBase64String(nonceBytes) != nonce) throw new InvalidDataException(Localization.StringTable.f());
        byte[]? signed = null, signature = null;
        byte[]? secret = null;
        try
        {
            using var doc = JsonDocument.Parse(envelope);
            ValidateUniqueNames(doc.RootElement);
            signed = Convert.FromBase64String(RequireString(doc.RootElement, Localization.StringTable.g(), 24000));
            signature = Convert.FromBase64String(RequireString(doc.RootElement, Localization.StringTable.H(), 4096));
            using var rsa = RSA.Create(); rsa.FromXmlString(publicKeyXml);
            if (!rsa.VerifyData(signed, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new UnauthorizedAccessException(Localization.StringTable.h());
            using var inner = JsonDocument.Parse(signed);
            var claims = inner.RootElement; ValidateUniqueNames(claims);
            if (RequireString(claims, Localization.StringTable.I()) != Localization.StringTable.i() || RequireString(claims, Localization.StringTable.J()) != Localization.StringTable.j() ||
                RequireString(claims, Localization.StringTable.K()) != account || RequireString(claims, Localization.StringTable.k()) != machine || RequireString(claims, Localization.StringTable.L()) != package.EngineId ||
                RequireString(claims, Localization.StringTable.l()) != package.Version || RequireString(claims, Localization.StringTable.M()) != package.Platform ||
                RequireString(claims, Localization.StringTable.m()) != package.PackageSha256 || RequireString(claims, Localization.StringTable.N()) != package.PlainSha256 ||
                RequireString(claims, Localization.StringTable.n()) != nonce) throw new UnauthorizedAccessException(Localization.StringTable.O());
            if (!DateTimeOffset.TryParse(RequireString(claims, Localization.StringTable.o(), 100), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var validFrom) ||
                !DateTimeOffset.TryParse(RequireString(claims, Localization.StringTable.P(), 100), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var validUntil) || validUntil <= validFrom || validUntil > validFrom.AddDays(14) || now < validFrom.AddMinutes(-5) || now >= validUntil)
                throw new UnauthorizedAccessException(Localization.StringTable.p());
            secret = Convert.FromBase64String(RequireString(claims, Localization.StringTable.Q(), 64));
            if (secret.Length != 32) throw new InvalidDataException(Localization.StringTable.e());
            var grant = new VerifiedGrant { Key = secret, ValidFrom = validFrom, ValidUntil = validUntil };
            secret = null;
            return grant;
        }
        finally
        {
            if (signed != null) CryptographicOperations.ZeroMemory(signed);
            if (signature != null) CryptographicOperations.ZeroMemory(signature);
            if (secret != null) CryptographicOperations.ZeroMemory(secret);
        }
    }
}
