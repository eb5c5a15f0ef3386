/*
 * Provides the fixtures the tests share: the headless application for Avalonia tests, two RSA key
 * pairs, one machine code and a loopback service configuration. It also has helpers that sign
 * claims into the envelope the licence code reads, and polling and lookup helpers for the UI.
 * Service is a fake HTTP handler that records the last request and answers with a fixed status and
 * body.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Sellanex;
using Sellanex.Licensing;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Sellanex.Tests.Support))]

namespace Sellanex.Tests;

public static class Support
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<BootstrapApplication>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Generated once per run. OtherKey signs inputs that must fail against Key.Public.
    /// </summary>
    public static readonly (string Private, string Public) Key = Keys(), OtherKey = Keys();
    public static readonly string Machine = LicenseClient.MacMachineCode(Guid.NewGuid().ToString());
    public const string ServiceId = "sellanex-test";
    public static OnlineServiceConfig Config() => new() { ServiceId = ServiceId, LicenseApiUrl = "http://127.0.0.1:5080" };

    /// <summary>
    /// ToXmlString(true) includes the private parameters, while ToXmlString(false) holds only the
    /// public ones.
    /// </summary>
    static (string, string) Keys() { using var rsa = RSA.Create(2048); return (rsa.ToXmlString(true), rsa.ToXmlString(false)); }

    public static string SignJson(object claims, string privateXml)
    {
        // The signature covers these exact UTF-8 bytes, so any later change to the base64 payload
        // breaks verification.
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(claims));
        using var rsa = RSA.Create(); rsa.FromXmlString(privateXml);
        return LicenseCodec.Json(new SignedLicense { Payload = Convert.ToBase64String(bytes), Signature = Convert.ToBase64String(rsa.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) });
    }

    public static string OnlineLicense(DateTimeOffset issued, DateTimeOffset expires, string serviceId = ServiceId) => SignJson(new OnlineLicenseClaims
    {
        Product = LicenseCodec.Product, Machine = Machine, LicenseId = "L-1", Kind = "online", ServiceId = serviceId,
        IssuedUtc = issued.ToString("O"), ExpiresUtc = expires.ToString("O")
    }, Key.Private);

    public static void Until(Func<bool> done)
    {
        // Each pass runs the queued dispatcher jobs and then sleeps 10 ms, for up to 20 seconds.
        // The final assert fails the test if the condition never held.
        for (var end = DateTime.UtcNow.AddSeconds(20); !done() && DateTime.UtcNow < end; Thread.Sleep(10)) Dispatcher.UIThread.RunJobs();
        Assert.True(done());
    }

    /// <summary>
    /// First throws when nothing matches, so a missing control fails the test at the lookup.
    /// </summary>
    public static T Find<T>(ILogical root, Func<T, bool> match) where T : ILogical => root.GetLogicalDescendants().OfType<T>().First(match);
}

/// <summary>A licence service on the handler: answers every request with one status and body.</summary>
public sealed class Service(HttpStatusCode status, string body = "") : HttpMessageHandler
{
    /// <summary>
    /// Overwritten on every call, so after several requests only the latest one is kept.
    /// </summary>
    public HttpRequestMessage? Request;
    public string? Sent;
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        Request = request; Sent = await request.Content!.ReadAsStringAsync(token);
        return new HttpResponseMessage(status) { Content = new StringContent(body), RequestMessage = request };
    }
}
