/*
 * Checks the licensing rules below the user interface. These cover how licence and grant envelopes
 * are verified and bound to product, machine, service, nonce and time, how the HTTP client maps
 * answers to exceptions, how service settings and engine packages are validated, and how licence
 * files are written. Most cases build a signed input with the Support helpers, change one field,
 * and use Refused to require both the exception type and the exact StringTable message, which pins
 * each rule to its own message.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Grants;
using Localization;
using Sellanex.Licensing;
using Xunit;
using static Sellanex.Tests.Support;

namespace Sellanex.Tests;

public class RuleTests
{
    /// <summary>
    /// Read once for the class. Every check passes it explicitly, so windows built as offsets from
    /// it stay consistent however long the run takes.
    /// </summary>
    static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>
    /// Assert.Throws matches the exact type, not subclasses, and the message must equal the given
    /// text.
    /// </summary>
    static void Refused<T>(string message, Action action) where T : Exception => Assert.Equal(message, Assert.Throws<T>(action).Message);

    static LicenseClaims Claims(string product = LicenseCodec.Product) => new() { Product = product, Machine = Machine, LicenseId = "L-1", IssuedUtc = "2026-01-01" };

    [Fact]
    public void LicenseCodecRefusesChangedOrForeignLicences()
    {
        // Swaps in a payload with a different licence id but keeps the old signature, which was
        // computed over the original bytes, so verification must fail.
        var signed = LicenseCodec.Parse<SignedLicense>(LicenseCodec.Sign(Claims(), Key.Private));
        var changed = Claims(); changed.LicenseId = "L-2";
        signed.Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(LicenseCodec.Json(changed)));
        Refused<InvalidDataException>(StringTable.CC(), () => LicenseCodec.Verify(LicenseCodec.Json(signed), Key.Public, Machine));
        // A licence checked against another machine code and one issued for another product are
        // refused with the same message, StringTable.Cc().
        Refused<InvalidDataException>(StringTable.Cc(), () => LicenseCodec.Verify(LicenseCodec.Sign(Claims(), Key.Private), Key.Public, LicenseClient.MacMachineCode(Guid.NewGuid().ToString())));
        Refused<InvalidDataException>(StringTable.Cc(), () => LicenseCodec.Verify(LicenseCodec.Sign(Claims("Other.Product"), Key.Private), Key.Public, Machine));
    }

    [Fact]
    public void LicenseCodecRefusesMalformedCodes()
    {
        // Unpack is given the expected prefix together with a text that starts with a different
        // one.
        Refused<InvalidDataException>(StringTable.bw(), () => LicenseCodec.Unpack("SELLANEX-LIC-V1.", "OTHER-V1.e30="));
        // Eight characters in two groups, where the activation codes elsewhere in these tests have
        // sixteen characters in four groups.
        Refused<InvalidDataException>(StringTable.bz(), () => LicenseCodec.Code("ABCD-1234"));
    }

    [Fact]
    public void AtomicWriteReplacesAndLeavesNoTemporaryFile()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var path = Path.Combine(folder, "license.txt");
            // Writing twice checks that an existing file is replaced, not just that a new one is
            // created.
            LicenseCodec.AtomicWrite(path, "first");
            LicenseCodec.AtomicWrite(path, "second");
            Assert.Equal("second", File.ReadAllText(path));
            // After both writes, no file in the folder may have the text from StringTable.x() in
            // its name.
            Assert.DoesNotContain(Directory.GetFiles(folder), f => f.Contains(StringTable.x()));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void InstallRefusesOnlineLicences()
    {
        foreach (var claim in new[] { StringTable.I(), StringTable.P(), StringTable.K() })
            Refused<InvalidDataException>(StringTable.aQ(), () => LicenseClient.Install(SignJson(new Dictionary<string, string> { ["Product"] = LicenseCodec.Product, [claim] = "x" }, Key.Private)));
    }

    [Fact]
    public void MachineCodesAreValidAndBoundToTheHardware()
    {
        string guid = Guid.NewGuid().ToString(), uuid = Guid.NewGuid().ToString();
        var codes = new[] { LicenseClient.WindowsMachineCode(guid, uuid), LicenseClient.WindowsMachineCode(guid, Guid.NewGuid().ToString()), LicenseClient.MacMachineCode(uuid), LicenseClient.MacMachineCode(guid) };
        // Machine must accept every code. The distinct count of four shows that changing either
        // Windows input, or the Mac input, changes the code.
        foreach (var code in codes) LicenseCodec.Machine(code);
        Assert.Equal(4, codes.Distinct().Count());
    }

    [Fact]
    public void OnlineLicenceIsBoundToServiceAndWindow()
    {
        Assert.Equal(ServiceId, OnlineLicenseClient.Verify(OnlineLicense(Now.AddMinutes(-1), Now.AddDays(1)), Key.Public, Machine, ServiceId, Now).ServiceId);
        // A different service id gives StringTable.O(), while a licence that has already expired,
        // or one issued an hour after the given time, both give StringTable.p().
        Refused<UnauthorizedAccessException>(StringTable.O(), () => OnlineLicenseClient.Verify(OnlineLicense(Now.AddMinutes(-1), Now.AddDays(1), "other-service"), Key.Public, Machine, ServiceId, Now));
        Refused<UnauthorizedAccessException>(StringTable.p(), () => OnlineLicenseClient.Verify(OnlineLicense(Now.AddDays(-2), Now.AddDays(-1)), Key.Public, Machine, ServiceId, Now));
        Refused<UnauthorizedAccessException>(StringTable.p(), () => OnlineLicenseClient.Verify(OnlineLicense(Now.AddHours(1), Now.AddDays(1)), Key.Public, Machine, ServiceId, Now));
    }

    [Fact]
    public async Task PostAsyncSendsJsonAndMapsAnswers()
    {
        var ok = new Service(HttpStatusCode.OK, "{\"done\":true}");
        using (var client = new OnlineLicenseClient(Config(), ok))
            Assert.Equal("{\"done\":true}", await client.PostAsync("refresh", new { A = 1 }, default));
        Assert.Equal("http://127.0.0.1:5080/v1/refresh", ok.Request!.RequestUri!.ToString());
        Assert.Equal("application/json", ok.Request.Content!.Headers.ContentType!.MediaType);
        Assert.Equal("{\"A\":1}", ok.Sent);
        // Builds a fresh client for each status so every answer is checked on its own.
        // ThrowsAnyAsync accepts any exception type, and IsType then pins the exact one.
        async Task<Exception> Answer(HttpStatusCode status, string body = "")
        {
            using var client = new OnlineLicenseClient(Config(), new Service(status, body));
            return await Assert.ThrowsAnyAsync<Exception>(() => client.PostAsync("refresh", new { }, default));
        }
        // A redirect, a 429, a 500 and an oversized OK answer each map to their own type and
        // message. The oversized body is 65537 characters, one more than 65536.
        Assert.Equal(StringTable.CG(), Assert.IsType<InvalidDataException>(await Answer(HttpStatusCode.Redirect)).Message);
        Assert.Equal(StringTable.CH(), Assert.IsType<InvalidOperationException>(await Answer(HttpStatusCode.TooManyRequests)).Message);
        Assert.Equal(StringTable.Ch(), Assert.IsType<HttpRequestException>(await Answer(HttpStatusCode.InternalServerError)).Message);
        Assert.Equal(StringTable.CI(), Assert.IsType<InvalidDataException>(await Answer(HttpStatusCode.OK, new string('x', 65537))).Message);
    }

    [Fact]
    public void ValidateStateChecksBindingAndClock()
    {
        // This local factory gives each case a fresh valid state, so a change made for one case
        // does not leak into the next.
        OnlineLicenseState State() => new() { ServiceId = ServiceId, ApiUrl = Config().LicenseApiUrl, License = OnlineLicense(Now.AddMinutes(-1), Now.AddDays(1)), RefreshToken = "t", LastSeenUtc = Now };
        Assert.Equal("L-1", OnlineLicenseStore.ValidateState(State(), Config(), Machine, Key.Public, Now).LicenseId);
        var other = State(); other.ServiceId = "other-service";
        Assert.Throws<UnauthorizedAccessException>(() => OnlineLicenseStore.ValidateState(other, Config(), Machine, Key.Public, Now));
        other = State(); other.ApiUrl = "https://licence.example";
        Assert.Throws<UnauthorizedAccessException>(() => OnlineLicenseStore.ValidateState(other, Config(), Machine, Key.Public, Now));
        // Checked one hour before LastSeenUtc, the state is refused with StringTable.q(), not the
        // p() used for licence windows, even though the licence issued a minute before Now is also
        // not yet valid at that time.
        Refused<UnauthorizedAccessException>(StringTable.q(), () => OnlineLicenseStore.ValidateState(State(), Config(), Machine, Key.Public, Now.AddHours(-1)));
    }

    [Fact]
    public void ServiceConfigAcceptsOnlyHttpsOrLocalHttp()
    {
        Assert.Equal(5080, OnlineServiceConfig.ValidateHttps("http://127.0.0.1:5080").Port);
        Assert.Throws<InvalidDataException>(() => OnlineServiceConfig.ValidateHttps("http://licence.example:5080"));
        // A URL with a query, a missing service id, and a service id with a space and punctuation
        // each make Validate throw.
        foreach (var config in new[] { new OnlineServiceConfig { ServiceId = ServiceId, LicenseApiUrl = "https://licence.example/?a=1" },
                                       new OnlineServiceConfig { LicenseApiUrl = "https://licence.example" },
                                       new OnlineServiceConfig { ServiceId = "bad id!", LicenseApiUrl = "https://licence.example" } })
            Assert.Throws<InvalidDataException>(config.Validate);
    }

    /// <summary>
    /// Hashes here are 64 lowercase hex characters. The uppercase variant in the package test is
    /// refused.
    /// </summary>
    static EnginePackage Package() => new() { Schema = 1, EngineId = EnginePackage.Id, Version = EnginePackage.Release, Platform = "osx-arm64", PackageSha256 = new string('a', 64), PlainSha256 = new string('b', 64), Bytes = 100 };

    /// <summary>
    /// Signs an engine grant that repeats the package's id, version, platform and hashes, so
    /// ParseLicense can compare it with the expected package. The Key field carries 32 bytes.
    /// </summary>
    static string Grant(EnginePackage package, string nonce, DateTimeOffset from, DateTimeOffset until, string privateXml) => SignJson(new Dictionary<string, string>
    {
        ["Kind"] = "engine-grant", ["Issuer"] = "weltarex-licence-service", ["ServiceId"] = ServiceId, ["Machine"] = Machine,
        ["EngineId"] = package.EngineId, ["Version"] = package.Version, ["Platform"] = package.Platform, ["PackageSha256"] = package.PackageSha256,
        ["PlainSha256"] = package.PlainSha256, ["Nonce"] = nonce, ["IssuedUtc"] = from.ToString("O"), ["ExpiresUtc"] = until.ToString("O"),
        ["Key"] = Convert.ToBase64String(new byte[32])
    }, privateXml);

    [Fact]
    public void GrantVerifierChecksEnvelope()
    {
        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        // Holds every input but the envelope constant, so each case differs only in what was
        // signed.
        VerifiedGrant Parse(string envelope) => GrantVerifier.ParseLicense(envelope, Key.Public, Machine, ServiceId, Package(), nonce, Now);
        var good = Grant(Package(), nonce, Now.AddMinutes(-1), Now.AddDays(1), Key.Private);
        // The grant is disposable. Its ValidUntil must equal the signed ExpiresUtc, compared
        // through the round-trip O format.
        using (var grant = Parse(good)) { Assert.Equal(32, grant.Key!.Length); Assert.Equal(Now.AddDays(1).ToString("O"), grant.ValidUntil.ToString("O")); }
        // A different nonce gives StringTable.O(), the same message as a service mismatch. A
        // signature made with OtherKey gives StringTable.h().
        Refused<UnauthorizedAccessException>(StringTable.O(), () => Parse(Grant(Package(), Convert.ToBase64String(new byte[16]), Now.AddMinutes(-1), Now.AddDays(1), Key.Private)));
        Refused<UnauthorizedAccessException>(StringTable.h(), () => Parse(Grant(Package(), nonce, Now.AddMinutes(-1), Now.AddDays(1), OtherKey.Private)));
        // A base64 payload holds no brace, so this replacement adds one extra Payload property at
        // the start of the envelope. The resulting duplicate key must be refused.
        Refused<InvalidDataException>(StringTable.G(), () => Parse(good.Replace("{", "{\"Payload\":\"e30=\",")));
        // A grant that runs until 15 days from now is refused like an expired one, while the one
        // ending in a day is accepted.
        Refused<UnauthorizedAccessException>(StringTable.p(), () => Parse(Grant(Package(), nonce, Now.AddMinutes(-1), Now.AddDays(15), Key.Private)));
        Refused<UnauthorizedAccessException>(StringTable.p(), () => Parse(Grant(Package(), nonce, Now.AddDays(-2), Now.AddDays(-1), Key.Private)));
    }

    [Fact]
    public void ValidateGrantNeedsACacheAndAForwardClock()
    {
        Assert.Throws<UnauthorizedAccessException>(() => EngineHost.ValidateGrant(null, Key.Public, Machine, ServiceId, Package(), Now));
        // The envelope is only {} and the nonce is empty, yet the expected ClockTamperException
        // shows that a last-seen time an hour ahead of now decides first.
        var cached = new EngineCachedGrant { Envelope = "{}", Nonce = "", LastSeenUtc = Now.AddHours(1) };
        Assert.Throws<ClockTamperException>(() => EngineHost.ValidateGrant(cached, Key.Public, Machine, ServiceId, Package(), Now));
    }

    [Fact]
    public void EnginePackageValidatesAndDecrypts()
    {
        var package = Package(); package.Schema = 2;
        // Schema 2, a platform other than the one asked for, and an uppercase hash each make
        // Validate throw.
        Assert.Throws<InvalidDataException>(() => package.Validate("osx-arm64"));
        Assert.Throws<InvalidDataException>(() => Package().Validate("win-x64"));
        package = Package(); package.PlainSha256 = new string('B', 64);
        Assert.Throws<InvalidDataException>(() => package.Validate("osx-arm64"));

        // Builds a 100-byte package: an 8-byte marker, a 12-byte nonce at offset 8, a 16-byte tag
        // at 20 and 64 bytes of ciphertext from 36. Since 8 + 12 + 16 + 64 = 100, this matches
        // Bytes.
        byte[] plain = RandomNumberGenerator.GetBytes(64), key = RandomNumberGenerator.GetBytes(32), bytes = new byte[100];
        package = Package(); package.PlainSha256 = EnginePackage.Hash(plain);
        "KENGINE1"u8.CopyTo(bytes); RandomNumberGenerator.Fill(bytes.AsSpan(8, 12));
        // Encrypts with a 16-byte tag and with the UTF-8 bytes of the package's Aad as associated
        // data.
        using (var gcm = new AesGcm(key, 16)) gcm.Encrypt(bytes.AsSpan(8, 12), plain, bytes.AsSpan(36), bytes.AsSpan(20, 16), Encoding.UTF8.GetBytes(package.Aad));
        package.PackageSha256 = EnginePackage.Hash(bytes);
        package.Validate("osx-arm64");
        Assert.Equal(plain, package.Decrypt(bytes, key));
        // With a wrong random key, AES-GCM tag authentication fails, which raises a
        // CryptographicException.
        Assert.ThrowsAny<CryptographicException>(() => package.Decrypt(bytes, RandomNumberGenerator.GetBytes(32)));
        // Byte 60 lies inside the ciphertext, so the marker, nonce and tag are left untouched.
        bytes[60] ^= 1;
        Refused<InvalidDataException>(StringTable.E(), () => package.ValidateCipher(bytes));
    }

    [Fact]
    public void SerializerRefusesTooLongText() =>
        Refused<InvalidDataException>(StringTable.B(), () => new JavaScriptSerializer { MaxJsonLength = 4 }.Deserialize<string>("\"long\""));
}
