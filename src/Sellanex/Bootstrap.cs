/*
 * Starts an Avalonia desktop app whose main window is an ActivationWindow, and logs any startup
 * exception to a file beside the license store. Also holds the shared colours, brushes and small
 * control builders for the UI, plus plain property bags for online license data. Main must return
 * normally for exit code 0; any exception escaping the app loop yields 1.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Path = System.IO.Path;

namespace Sellanex;

public sealed class BootstrapApplication : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);
    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a main window; under any other lifetime nothing is
        // shown.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new ActivationWindow(desktop);
        base.OnFrameworkInitializationCompleted();
    }
}

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            // This call runs the UI loop and returns only when the app closes; its own exit code
            // is discarded, so a normal close always returns 0.
            AppBuilder.Configure<BootstrapApplication>().UsePlatformDetect().LogToTrace().StartWithClassicDesktopLifetime(args);
            return 0;
        }
        catch (Exception exception)
        {
            // Logging is best effort: any failure while writing is swallowed so Main still returns
            // 1.
            try
            {
                // The log goes in the directory of LicenseClient.StorePath; the null-forgiving
                // operator assumes that path has a directory part.
                var directory = Path.GetDirectoryName(LicenseClient.StorePath)!;
                Directory.CreateDirectory(directory);
                // Each failure appends one line with local time, exception type name and message;
                // no stack trace or inner exception is kept.
                File.AppendAllText(Path.Combine(directory, "startup-error.log"), DateTimeOffset.Now + "  " + exception.GetType().Name + ": " + exception.Message + Environment.NewLine);
            }
            catch { }
            return 1;
        }
    }
}

public static class StudioVisual
{
    /// <summary>
    /// Colours are parsed once at type initialisation; only some of them get a matching brush
    /// below.
    /// </summary>
    public static readonly Color TextColor = Color.Parse("#ECE9E2");
    public static readonly Color MutedColor = Color.Parse("#9B9B9C");
    public static readonly Color MintColor = Color.Parse("#18DE87");
    public static readonly Color CanvasColor = Color.Parse("#18181A");
    public static readonly Color RailColor = Color.Parse("#212122");
    public static readonly Color SidebarColor = Color.Parse("#1D1D1F");
    public static readonly Color InsetColor = Color.Parse("#262627");
    public static readonly Color LineColor = Color.Parse("#38383B");
    public static readonly Color HoverColor = Color.Parse("#2A2A2C");
    public static readonly Color CardTopColor = Color.Parse("#212124");
    public static readonly Color CardBottomColor = Color.Parse("#1C1C1E");
    public static readonly IBrush Text = new SolidColorBrush(TextColor);
    public static readonly IBrush Muted = new SolidColorBrush(MutedColor);
    public static readonly IBrush Mint = new SolidColorBrush(MintColor);
    public static readonly IBrush Canvas = new SolidColorBrush(CanvasColor);
    public static readonly IBrush Rail = new SolidColorBrush(RailColor);
    public static readonly IBrush Sidebar = new SolidColorBrush(SidebarColor);
    public static readonly IBrush Inset = new SolidColorBrush(InsetColor);
    public static readonly IBrush Line = new SolidColorBrush(LineColor);

    /// <summary>
    /// Stops are laid top to bottom over the control's bounds, e.g. Gradient((0, "#212124"), (1,
    /// "#1C1C1E")) fades CardTopColor into CardBottomColor; a colour string Color.Parse rejects
    /// throws here.
    /// </summary>
    public static LinearGradientBrush Gradient(params (double Offset, string Color)[] stops)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative)
        };
        foreach (var stop in stops)
            brush.GradientStops.Add(new GradientStop(Color.Parse(stop.Color), stop.Offset));
        return brush;
    }

    /// <summary>
    /// With no brush given, the label uses the Text brush.
    /// </summary>
    public static TextBlock Label(string text, double size = 12, IBrush? brush = null)
        => new() { Text = text, FontSize = size, Foreground = brush ?? Text, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Children are added in argument order, 5 units apart.
    /// </summary>
    public static StackPanel Row(params Control[] controls)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        foreach (var control in controls) panel.Children.Add(control);
        return panel;
    }
}

public sealed class OnlineLicenseClaims
{
    /// <summary>
    /// Every claim, including the issue and expiry times, is kept as a raw string; nothing here
    /// parses or checks it.
    /// </summary>
    public string Product { get; set; }
    public string Machine { get; set; }
    public string VoucherId { get; set; }
    public string LicenseId { get; set; }
    public string IssuedUtc { get; set; }
    public string ExpiresUtc { get; set; }
    public string Kind { get; set; }
    public string ServiceId { get; set; }
}
public sealed class OnlineActivation
{
    public string License { get; set; }
    public string RefreshToken { get; set; }
    public int OfflineDays { get; set; }
}
/// <summary>
/// Unlike the claims, the seen and refresh times are typed DateTimeOffset values.
/// </summary>
public sealed class OnlineLicenseState
{
    public string ServiceId { get; set; }
    public string ApiUrl { get; set; }
    public string License { get; set; }
    public string RefreshToken { get; set; }
    public DateTimeOffset LastSeenUtc { get; set; }
    public DateTimeOffset RefreshedUtc { get; set; }
}
