/*
 * Drives the activation window headlessly and the online licence client against a fake HTTP
 * handler. UI tests open a fresh window through Open, then find controls by name, watermark or
 * caption, and poll for status texts with Until while dispatcher jobs run. Client tests give
 * OnlineLicenseClient a Service handler with a fixed status, then check the thrown exception and
 * the request it recorded.
 */
using System.Net;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Grants;
using Localization;
using Sellanex.Licensing;
using Xunit;
using static Sellanex.Tests.Support;

namespace Sellanex.Tests;

public class JobTests
{
    static ActivationWindow Open()
    {
        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        var window = new ActivationWindow(lifetime);
        lifetime.MainWindow = window;
        window.Show();
        // The machine code is filled in after the window appears; without this wait, the tests
        // would read the reading text instead of the result.
        Until(() => Find<TextBox>(window, b => b.Name == "MachineCodeBox").Text != Strings.Reading);
        return window;
    }

    /// <summary>
    /// Raises the routed click event directly, so Click handlers run without pointer input on the
    /// headless platform.
    /// </summary>
    static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    static Button ButtonOf(Control root, string text) => Find<Button>(root, b => b.Content as string == text);
    /// <summary>
    /// Returns a predicate rather than a result, so Until can re-check it after each round of
    /// dispatcher jobs.
    /// </summary>
    static Func<bool> StatusIs(Control root, string text) => () => root.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text);

    [AvaloniaFact]
    public void StartChecksAccessAndReportsThePlatform()
    {
        var window = Open();
        Assert.Equal(Strings.SendRequestCodePridelio, Find<TextBox>(window, b => b.Name == "MachineCodeBox").Text);
        Assert.True(StatusIs(window, StringTable.aN())());
        Assert.True(Find<Button>(window, b => b.Name == "ContinueButton").IsEffectivelyEnabled);
    }

    [AvaloniaFact]
    public void OnlineActivationNeedsAConfiguredService()
    {
        var window = Open();
        Find<TextBox>(window, b => b.Watermark == Strings.ActivationCodePlaceholder).Text = "ABCD-EFGH-IJKL-MNOP";
        Click(Find<Button>(window, b => b.Name == "ContinueButton"));
        Until(StatusIs(window, StringTable.R()));
    }

    [Fact]
    public async Task OnlineActivationEndsInARefusal()
    {
        using var client = new OnlineLicenseClient(Config(), new Service(HttpStatusCode.Forbidden));
        // A 403 answer from the handler must surface as OnlineLicenseDeniedException. This code
        // has no dashes, unlike the one typed into the window.
        await Assert.ThrowsAsync<OnlineLicenseDeniedException>(() => client.ActivateAsync("ABCDEFGHIJKLMNOP", Machine, "win-x64", default));
    }

    [AvaloniaFact]
    public void ManualInstallationRefusesABrokenLicence()
    {
        var window = Open();
        // Starts with the licence prefix but continues with characters that are not base64, so
        // installing must end on LicenseTextInvalid.
        Find<TextBox>(window, b => b.Watermark == Strings.LicenseTextPlaceholder).Text = "SELLANEX-LIC-V1.%%%";
        Click(ButtonOf(window, Strings.InstallLicense));
        Until(StatusIs(window, Strings.LicenseTextInvalid));
    }

    [AvaloniaFact]
    public async Task ContactDialogCopiesADetail()
    {
        var window = Open();
        Click(ButtonOf(window, Strings.ContactWeltarex));
        // The dialog opens as a window owned by the activation window, so it is taken from
        // OwnedWindows once exactly one is present.
        Until(() => window.OwnedWindows.Count == 1);
        var dialog = window.OwnedWindows[0];
        Assert.Equal(StringTable.cf(), dialog.Name);
        Assert.Equal(new[] { StringTable.ch(), StringTable.ci(), StringTable.cj() }, dialog.GetLogicalDescendants().OfType<TextBox>().Select(b => b.Text));
        Click(ButtonOf(dialog, StringTable.ce()));
        // Copying the first detail shows a status built from StringTable.cH() and puts the text of
        // StringTable.ch() on the dialog's clipboard.
        Until(StatusIs(dialog, StringTable.cH() + " copied to the clipboard."));
        Assert.Equal(StringTable.ch(), await dialog.Clipboard!.TryGetTextAsync());
    }

    [Fact]
    public async Task EngineNeedsALicence()
    {
        var refused = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => EngineHost.PrepareAsync());
        Assert.Equal(StringTable.aq(), refused.Message);
        // Creating the studio window is refused synchronously as well, not only the asynchronous
        // preparation.
        Assert.Throws<UnauthorizedAccessException>(() => EngineHost.CreateStudioWindow());
    }

    [Fact]
    public async Task SessionRefreshAndDeactivationAreRefused()
    {
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => OnlineLicenseStore.RefreshAsync());
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => OnlineLicenseStore.DeactivateAsync());
        var service = new Service(HttpStatusCode.Unauthorized);
        using var client = new OnlineLicenseClient(Config(), service);
        await Assert.ThrowsAsync<OnlineLicenseDeniedException>(() => client.RefreshAsync(new string('r', 40), Machine, default));
        Assert.Equal("/v1/refresh", service.Request!.RequestUri!.AbsolutePath);
        await Assert.ThrowsAsync<OnlineLicenseDeniedException>(() => client.DeactivateAsync(new string('r', 40), Machine, default));
        Assert.Equal("/v1/deactivate", service.Request!.RequestUri!.AbsolutePath);
        // The handler keeps only the latest request, so this checks the deactivate body, which
        // carries the credential under Credential.
        Assert.Contains("\"Credential\":\"rrrr", service.Sent);
    }

    [Fact]
    public void LicenceCodesReadBack()
    {
        var request = LicenseCodec.RequestCode(new ActivationRequest { Product = LicenseCodec.Product, Code = "abcd-efgh-ijkl-mnop", Machine = Machine });
        // The code is read back upper-cased and without dashes: abcd-efgh-ijkl-mnop becomes
        // ABCDEFGHIJKLMNOP.
        Assert.Equal("ABCDEFGHIJKLMNOP", LicenseCodec.ReadRequestCode(request).Code);
        var license = LicenseCodec.Sign(new LicenseClaims { Product = LicenseCodec.Product, Machine = Machine, LicenseId = "L-1", IssuedUtc = "2026-01-01" }, Key.Private);
        Assert.Equal("L-1", LicenseCodec.Verify(license, Key.Public, Machine).LicenseId);
        // Turning a signed licence into an install code and normalizing it again must give back
        // the identical text.
        Assert.Equal(license, LicenseClient.NormalizeLicense(LicenseCodec.InstallCode(license)));
    }
}
