/*
 * Defines the offline activation formats. A request carries product, code and machine. A license
 * is a JSON claims payload signed with RSA SHA-256 PKCS#1 and wrapped together with its signature.
 * Codes travel as a fixed prefix plus Base64 of UTF-8 JSON, and a request is normalized and
 * checked both before packing and after reading. Verify checks the signature before parsing
 * claims. AtomicWrite writes a flushed temporary file and then swaps it in.
 */
namespace Sellanex.Licensing;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public class ActivationRequest { public string Product, Code, Machine; }
public class LicenseClaims { public string Product, Machine, VoucherId, LicenseId, IssuedUtc; }
public class SignedLicense { public string Payload, Signature; }

public static class LicenseCodec
{
    public const string Product = "Sellanex.External.0.x";
    public static string Pack(string prefix, string json) => prefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
    /// <summary>
    /// Null input or input over 200,000 characters is rejected before any regex work. The text is
    /// then stripped of whatever the string-table pattern matches, must start with the exact prefix
    /// (ordinal), and the rest is Base64-decoded. The strict UTF8Encoding makes malformed bytes
    /// throw instead of becoming replacement characters.
    /// </summary>
    public static string Unpack(string prefix, string text)
    {
        if (text == null || text.Length > 200_000) throw new InvalidDataException(Localization.StringTable.bv());
        text = Regex.Replace(text, Localization.StringTable.bW(), "");
        if (!text.StartsWith(prefix, StringComparison.Ordinal)) throw new InvalidDataException(Localization.StringTable.bw());
        var utf8 = new UTF8Encoding(false, true);
        return utf8.GetString(Convert.FromBase64String(text.Substring(prefix.Length)));
    }
    /// <summary>
    /// Request writes the normalized code back into the object, so the caller's instance is changed
    /// before it is packed.
    /// </summary>
    public static string RequestCode(ActivationRequest request) { Request(request); return Pack("SELLANEX-LIC-REQ-V1.", Json(request)); }
    public static ActivationRequest ReadRequestCode(string text)
    { var request = Parse<ActivationRequest>(Unpack("SELLANEX-LIC-REQ-V1.", text)); Request(request); return request; }
    public static string InstallCode(string signed) => Pack("SELLANEX-LIC-V1.", signed);
    public static string ReadInstallCode(string text) => Unpack("SELLANEX-LIC-V1.", text);

    /// <summary>
    /// Json and Parse both cap JSON at 128 KiB. Parse also checks the length itself first, so null
    /// or oversized input throws InvalidDataException.
    /// </summary>
    public static string Json(object value) => new JavaScriptSerializer { MaxJsonLength = 128*1024 }.Serialize(value);
    public static T Parse<T>(string value) { if (value == null || value.Length > 128*1024) throw new InvalidDataException(Localization.StringTable.bx()); return new JavaScriptSerializer { MaxJsonLength = 128*1024 }.Deserialize<T>(value); }
    /// <summary>
    /// Returns 64 uppercase hex characters: BitConverter gives dash-separated pairs like "AB-CD",
    /// and the dashes are removed.
    /// </summary>
    public static string Hash(string value) { using var sha=SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-",""); }
    /// <summary>
    /// Null is treated as empty. The result is the input with one string-table pattern's matches
    /// removed and uppercased, and it must match a second pattern or it throws.
    /// </summary>
    public static string Code(string value)
    {
        var clean = Regex.Replace(value ?? "", Localization.StringTable.by(), "").ToUpperInvariant();
        if (!Regex.IsMatch(clean, Localization.StringTable.bZ())) throw new InvalidDataException(Localization.StringTable.bz());
        return clean;
    }
    public static void Machine(string value) { if (!Regex.IsMatch(value ?? "", Localization.StringTable.CA())) throw new InvalidDataException(Localization.StringTable.Ca()); }
    public static void Request(ActivationRequest r)
    {
        if (r == null || r.Product != Product) throw new InvalidDataException(Localization.StringTable.CB());
        r.Code = Code(r.Code); Machine(r.Machine);
    }
    public static string Sign(LicenseClaims claims, string privateXml)
    {
        var bytes = Encoding.UTF8.GetBytes(Json(claims));
        using var rsa = RSA.Create(); rsa.FromXmlString(privateXml);
        return Json(new SignedLicense{Payload=Convert.ToBase64String(bytes),Signature=Convert.ToBase64String(rsa.SignData(bytes,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))});
    }
    /// <summary>
    /// The machine argument is checked first. The signature is then checked over the raw payload
    /// bytes, and claims are parsed only from those verified bytes. They must name this product,
    /// equal the given machine exactly and have a non-empty LicenseId; VoucherId and IssuedUtc are
    /// not checked here.
    /// </summary>
    public static LicenseClaims Verify(string text, string publicXml, string machine)
    {
        Machine(machine);
        var signed=Parse<SignedLicense>(text); if(signed==null) throw new InvalidDataException(Localization.StringTable.Cb());
        var bytes=Convert.FromBase64String(signed.Payload); var sig=Convert.FromBase64String(signed.Signature);
        using(var rsa=RSA.Create()){ rsa.FromXmlString(publicXml); if(!rsa.VerifyData(bytes,sig,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1)) throw new InvalidDataException(Localization.StringTable.CC()); }
        var claims=Parse<LicenseClaims>(Encoding.UTF8.GetString(bytes)); if(claims==null||claims.Product!=Product||claims.Machine!=machine||string.IsNullOrEmpty(claims.LicenseId)) throw new InvalidDataException(Localization.StringTable.Cc());
        return claims;
    }
    public static void AtomicWrite(string path,string text)
    { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!); var tmp=path+Localization.StringTable.x()+Guid.NewGuid().ToString(Localization.StringTable.Y())+Localization.StringTable.y();
      try { var bytes=new UTF8Encoding(false).GetBytes(text);
            // WriteThrough plus Flush(true) push the bytes to disk before the swap.
            using(var f=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){f.Write(bytes,0,bytes.Length);f.Flush(true);}
            // An existing target is replaced and its old content kept at path.bak; otherwise the
            // temp file is moved in. The finally deletes the temp file only if it still exists,
            // that is, when a step failed.
            if(File.Exists(path)) File.Replace(tmp,path,path+".bak"); else File.Move(tmp,path); }
      finally { if(File.Exists(tmp)) File.Delete(tmp); } }
}
