/*
 * Builds and shows a modal dialog, centered on its owner, with three read-only fields, each paired
 * with a copy button. A click tries to put that field's value on the clipboard and reports success
 * or failure in one shared status line. The returned task completes when the dialog closes.
 */
namespace Sellanex;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Runtime.InteropServices;
using Sellanex.Licensing;

public static class ContactInfo
{
    public static async Task Show(Window owner)
    {
        var window = new Window
        {
            Name = Localization.StringTable.cf(),
            Title = Localization.StringTable.cG(),
            Width = 450,
            Height = 300,
            MinWidth = 360,
            MinHeight = 250,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var panel = new StackPanel { Margin = new Thickness(22), Spacing = 12 };
        panel.Children.Add(StudioVisual.Label(Localization.StringTable.BB(), 19, StudioVisual.Mint));
        var status = new TextBlock{Text=Localization.StringTable.cg(),Foreground=StudioVisual.Muted,FontSize=11};
        // Local helper that captures window, panel and status. Each call appends one three-column
        // row (label, read-only box, copy button), so rows appear in call order, above the status
        // line and close button added after them.
        void AddField(string label, string value)
        {
            var field = new TextBox{Text=value,IsReadOnly=true,MinWidth=0,FontSize=13};
            var action = new Button{Content=Localization.StringTable.ce(),Padding=new Thickness(12,6)};
            action.Click += async (_,_) =>
            {
                try
                {
                    // A missing top level or clipboard is thrown here so it lands in the same
                    // catch as a failed copy, and every failure shows the manual-copy message.
                    if (TopLevel.GetTopLevel(window)?.Clipboard is not { } clipboard) throw new InvalidOperationException();
                    await clipboard.SetTextAsync(value);
                    status.Text = label+" copied to the clipboard.";
                }
                catch { status.Text = "Copy the text manually: the clipboard is unavailable."; }
            };
            var row = new Grid{ColumnDefinitions=new ColumnDefinitions(Localization.StringTable.cF()),ColumnSpacing=10};
            row.Children.Add(StudioVisual.Label(label,12));
            Grid.SetColumn(field,1); row.Children.Add(field);
            Grid.SetColumn(action,2); row.Children.Add(action);
            panel.Children.Add(row);
        }
        AddField(Localization.StringTable.cH(),Localization.StringTable.ch());
        AddField(Localization.StringTable.cI(),Localization.StringTable.ci());
        AddField(Localization.StringTable.cJ(),Localization.StringTable.cj());
        panel.Children.Add(status);
        var close = new Button { Content = Localization.StringTable.cK(), HorizontalAlignment = HorizontalAlignment.Right };
        // ShowDialog is awaited only after the content is set, so the dialog opens fully built.
        close.Click += (_, _) => window.Close(); panel.Children.Add(close); window.Content = panel; await window.ShowDialog(owner);
    }
}
