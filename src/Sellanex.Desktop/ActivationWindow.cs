/*
 * Gates entry to the main studio window behind a license check, and lets the user activate online
 * with a code or install license text by pasting it or opening a file. When the window opens,
 * CheckAccessAsync reads the machine code and loads the online service settings. It then tries the
 * legacy license, then the stored online license, refreshing that when needed; any success calls
 * ContinueAsync. Activation, install and import all end in ContinueAsync, which re-checks the
 * license around engine preparation and then hands the application lifetime to the studio window.
 * The activation panel is disabled while each of these operations runs.
 */
using System.Threading;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Grants;

namespace Sellanex;

public sealed class ActivationWindow : Window
{
    private readonly IClassicDesktopStyleApplicationLifetime _lifetime;
    private readonly TextBox _machineBox;
    private readonly TextBox _codeBox;
    private readonly TextBox _licenseBox;
    private readonly TextBlock _status;
    private readonly StackPanel _activationPanel;
    private readonly Button _continueButton;
    /// <summary>
    /// The last machine code read, kept so the outer catch in CheckAccessAsync can still show it
    /// after a later step fails.
    /// </summary>
    private string? _machine;

    public ActivationWindow(IClassicDesktopStyleApplicationLifetime lifetime)
    {
        _lifetime = lifetime;
        Title = Strings.ActivationAndSupport;
        Width = 620;
        Height = 600;
        MinWidth = 500;
        MinHeight = 450;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _machineBox = new TextBox { Name = "MachineCodeBox", IsReadOnly = true, Text = Strings.Reading, FontSize = 11 };
        _codeBox = new TextBox { Watermark = Strings.ActivationCodePlaceholder };
        _licenseBox = new TextBox { Watermark = Strings.LicenseTextPlaceholder, AcceptsReturn = true, Height = 100, MaxLength = 200000, TextWrapping = TextWrapping.Wrap };
        _status = new TextBlock { Text = Strings.ActivationAutomaticHint, TextWrapping = TextWrapping.Wrap, MinHeight = 40, Foreground = StudioVisual.Muted };
        // Starts disabled so nothing can be submitted before the first access check;
        // CheckAccessAsync enables it in its finally block.
        _activationPanel = new StackPanel { Spacing = 12, IsEnabled = false };
        _continueButton = new Button { Name = "ContinueButton", Content = Strings.Continue, Padding = new Thickness(15, 9) };
        var root = new StackPanel { Spacing = 12, Margin = new Thickness(26) };
        root.Children.Add(StudioVisual.Label(Strings.ActivationTitle, 22, StudioVisual.Mint));
        root.Children.Add(new TextBlock { Text = Strings.ActivationIntro, TextWrapping = TextWrapping.Wrap });
        _activationPanel.Children.Add(StudioVisual.Label(Strings.ActivationCode));
        _activationPanel.Children.Add(_codeBox);
        _continueButton.Classes.Add("primary");
        _continueButton.Click += OnActivateClicked;
        _activationPanel.Children.Add(_continueButton);
        var manualPanel = new StackPanel { Spacing = 9 };
        manualPanel.Children.Add(new TextBlock { Text = Strings.ActivationManualHint, TextWrapping = TextWrapping.Wrap, Foreground = StudioVisual.Muted });
        manualPanel.Children.Add(StudioVisual.Label(Strings.MachineCode, 11));
        manualPanel.Children.Add(_machineBox);
        manualPanel.Children.Add(StudioVisual.Label(Strings.ActivationPasteArea));
        manualPanel.Children.Add(_licenseBox);
        manualPanel.Children.Add(StudioVisual.Row(
            Button(Strings.InstallLicense, () => InstallAsync(_licenseBox.Text), true),
            Button(Strings.OpenLicenseFile, ImportLicenseAsync)));
        _activationPanel.Children.Add(new Expander
        {
            Name = "ManualActivationExpander",
            Header = Strings.ManualActivation,
            Content = manualPanel,
            HorizontalAlignment = HorizontalAlignment.Stretch
        });
        root.Children.Add(_activationPanel);
        root.Children.Add(_status);
        root.Children.Add(StudioVisual.Row(
            Button(Strings.Refresh, CheckAccessAsync),
            Button(Strings.ContactWeltarex, () => ContactInfo.Show(this)),
            Button(Strings.Exit, () => { Close(); return Task.CompletedTask; })));
        Content = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#D9070807"), 1),
            Child = new ScrollViewer { Content = root },
            BorderBrush = StudioVisual.Gradient((0, "#3FE6C75F"), (1, "#3F4B9EFF")),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(8)
        };
        // Runs the access check once the window is shown; the Refresh button runs the same check
        // again.
        Opened += async (_, _) => await CheckAccessAsync();
    }

    /// <summary>
    /// Builds a button whose async action cannot fault the click handler: any exception becomes the
    /// status text, with FormatException replaced by the invalid-license message. This is how
    /// InstallAsync and import failures reach the user.
    /// </summary>
    private Button Button(string label, Func<Task> action, bool primary = false)
    {
        var b = new Button { Content = label, Padding = new Thickness(15, 9) };
        if (primary) b.Classes.Add("primary");
        b.Click += async (_, _) =>
        {
            try { await action(); }
            catch (Exception ex) { _status.Text = ex is FormatException ? Strings.LicenseTextInvalid : ex.Message; }
        };
        return b;
    }

    /// <summary>
    /// Network failures and cancellations, which include HttpClient timeouts, get one generic
    /// network message; any other exception shows its own message.
    /// </summary>
    private static string ReadableError(Exception exception) =>
        exception is HttpRequestException or TaskCanceledException ? Strings.ActivationNetworkProblem : exception.Message;

    /// <summary>
    /// An async void event handler, so every exception must be caught here, since no caller can
    /// observe it.
    /// </summary>
    private async void OnActivateClicked(object? sender, RoutedEventArgs e)
    {
        _activationPanel.IsEnabled = false;
        _status.Text = Strings.ConnectingWeltarex;
        try
        {
            await OnlineLicenseStore.ActivateAsync(_codeBox.Text);
            await ContinueAsync();
        }
        catch (Exception ex)
        {
            _status.Text = ReadableError(ex);
        }
        finally { _activationPanel.IsEnabled = true; }
    }

    private async Task InstallAsync(string licenseKey)
    {
        _activationPanel.IsEnabled = false;
        try
        {
            // Installation runs off the UI thread. There is no catch here: errors propagate to the
            // Button wrapper for display, while finally still re-enables the panel.
            await Task.Run(() => LicenseClient.Install(licenseKey));
            await ContinueAsync();
        }
        finally { _activationPanel.IsEnabled = true; }
    }

    private async Task ImportLicenseAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Strings.ChooseLicenseFile,
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType(Strings.WeltarexLicense) { Patterns = new[] { "*.kalinreq", "*.txt" } } }
        });
        // path is null when the picker is cancelled or the chosen item has no local file path;
        // either way nothing is installed.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path is null) return;
        await InstallAsync(await File.ReadAllTextAsync(path));
    }

    private async Task CheckAccessAsync()
    {
        OnlineServiceConfig? config = null;
        try
        {
            _activationPanel.IsEnabled = false;
            // The machine code is computed on a worker thread and stored in _machine as well as
            // shown, so the outer catch can keep displaying it.
            _machineBox.Text = _machine = await Task.Run(LicenseClient.MachineCode);
            try
            {
                // A config load failure only disables online activation; config stays null and the
                // legacy check below still runs.
                config = OnlineServiceConfig.Load();
                _continueButton.IsEnabled = config.ActivationConfigured;
            }
            catch (Exception ex)
            {
                _continueButton.IsEnabled = false;
                _status.Text = ex.Message;
            }
            bool allowed = await Task.Run(LicenseClient.IsLegacyAllowed);
            // A legacy license skips the online checks entirely.
            if (allowed) { await ContinueAsync(); return; }

            var state = OnlineLicenseStore.Read();
            // Stored online state is only used when activation is configured; a null config makes
            // the comparison false.
            if (state is not null && config?.ActivationConfigured == true)
            {
                bool current = await Task.Run(OnlineLicenseStore.IsAllowed);
                // Refreshes when the stored license is not currently valid or its last refresh is
                // over a day old; for example, a refresh 30 hours ago gives 30h > 24h and triggers
                // one.
                if (!current || DateTimeOffset.UtcNow - state.RefreshedUtc > TimeSpan.FromDays(1))
                {
                    _status.Text = Strings.Verifying;
                    // The refresh is capped at three seconds and every failure, denial included,
                    // is ignored. The decision comes from re-reading IsAllowed, so a license that
                    // is still valid keeps working when the refresh fails.
                    using var quick = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    try { await OnlineLicenseStore.RefreshAsync(quick.Token); }
                    catch (OnlineLicenseDeniedException) { }
                    catch (Exception) { }
                }
                if (await Task.Run(OnlineLicenseStore.IsAllowed)) { await ContinueAsync(); return; }
            }
            // Reached when no license allowed entry; the hint depends on whether online activation
            // is configured.
            _status.Text = config?.ActivationConfigured == true
                ? Strings.WeltarexCodeHint
                : Strings.WeltarexCodeUnavailable;
        }
        catch (Exception ex)
        {
            _machineBox.Text = _machine ?? Strings.SendRequestCodePridelio;
            _status.Text = ReadableError(ex);
        }
        finally { _activationPanel.IsEnabled = true; }
    }

    private async Task ContinueAsync()
    {
        // Called before and again after engine preparation, which can take a while, so the license
        // is re-confirmed right before the studio window is created.
        LicenseClient.RequireAllowed();
        _status.Text = Strings.PreparingEngine;
        await EngineHost.PrepareAsync();
        LicenseClient.RequireAllowed();
        var main = EngineHost.CreateStudioWindow();
        // The studio window becomes the lifetime's main window and is shown before this one
        // closes, so a window stays open when the activation window goes away.
        _lifetime.MainWindow = main;
        main.Show();
        Close();
    }
}
