using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Sellanex.Licensing;

namespace Sellanex;

/// <summary>Licensed, AAD- and hash-bound editor payload.</summary>
public sealed class EnginePackage
{
    internal const string Id = "sellanex-editor";
    internal const string Release = "0.18.6";
    internal const long MaximumBytes = 256L * 1024 * 1024;
    public int Schema { get; set; }
    public string EngineId { get; set; }
    public string Version { get; set; }
    public string Platform { get; set; }
    public string PackageSha256 { get; set; }
    public string PlainSha256 { get; set; }
    public long Bytes { get; set; }
    internal void Validate(string platform)
    {
        var bad = Schema != 1 || EngineId != Localization.StringTable.b() || Version != Localization.StringTable.C() ||
                  Platform != platform || !HashValid(PackageSha256) || !HashValid(PlainSha256);
        if (!bad)
        {
            bad = Bytes <= 36 || Bytes > MaximumBytes;
        }
        if (bad) throw new InvalidDataException(Localization.StringTable.c());
    }
    internal static bool HashValid(string? value) => value is { Length: 64 } &&
        value.All(c => c is >= '0' and <= '9' || c is >= 'a' and <= 'f');
    internal string Aad => Localization.StringTable.D() + EngineId + Localization.StringTable.d() + Version + Localization.StringTable.d() + Platform;
    internal static string Hash(ReadOnlySpan<byte> bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    internal void ValidateCipher(byte[] bytes)
    {
        if (bytes.Length != Bytes || Hash(bytes) != PackageSha256 || !bytes.AsSpan(0, 8).SequenceEqual("KENGINE1"u8))
            throw new InvalidDataException(Localization.StringTable.E());
    }
    internal byte[] Decrypt(byte[] bytes, byte[] key)
    {
        ValidateCipher(bytes);
        if (key.Length != 32) throw new CryptographicException(Localization.StringTable.e());
        var plain = new byte[bytes.Length - 36];
        try
        {
            using var gcm = new AesGcm(key, 16);
            gcm.Decrypt(bytes.AsSpan(8, 12), bytes.AsSpan(36), bytes.AsSpan(20, 16), plain, Encoding.UTF8.GetBytes(Aad));
            if (Hash(plain) != PlainSha256) throw new CryptographicException(Localization.StringTable.F());
            return plain;
        }
        catch { CryptographicOperations.ZeroMemory(plain); throw; }
    }
}
