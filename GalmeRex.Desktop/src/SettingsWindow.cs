/*
 * A settings window with one "Updates" section that shows and drives an AppUpdates instance. The
 * constructor builds the layout, wires the buttons and the automatic-check box to AppUpdates, and
 * subscribes Refresh to its Changed event. Refresh then keeps the status text, last-check time and
 * button states in step with the update state. The subscription is removed when the window closes.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace GalmeRex.Desktop;

public sealed class SettingsWindow : Window
{
    private readonly AppUpdates updates;
    private readonly TextBlock message;
    private readonly TextBlock lastCheck;
    private readonly Button check;
    private readonly Button install;
    private readonly CheckBox automatic;

    public SettingsWindow(AppUpdates updates, Func<Task> installUpdate)
    {
        this.updates = updates;
        Title = "GalmeRex settings";
        Width = 760;
        Height = 530;
        MinWidth = 620;
        MinHeight = 390;
        Background = Palette.Background;
        FontFamily = "Inter";
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        message = Text("");
        lastCheck = Text("");
        check = new Button { Content = "Check for updates", Padding = new(12, 8) };
        install = new Button { Content = "Install update and restart", Padding = new(12, 8) };
        automatic = new CheckBox { Content = "Automatically check for updates", FontSize = 13 };

        // Two columns: a fixed 160-pixel section list and the scrolling content.
        var shell = new Grid { ColumnDefinitions = new("160,*") };
        var sections = new ListBox { ItemsSource = new[] { "Updates" }, SelectedIndex = 0, Background = Palette.Panel, Padding = new(10, 18) };
        shell.Children.Add(sections);
        var panel = new StackPanel { Spacing = 18, Margin = new(26), MaxWidth = 650 };
        panel.Children.Add(Text("Updates", 23));
        panel.Children.Add(Text($"Installed version  {updates.InstalledVersion}", 15));
        panel.Children.Add(Text("Receive stable GalmeRex releases and install them when you are ready to restart.", 13));
        panel.Children.Add(automatic);
        panel.Children.Add(message);
        panel.Children.Add(lastCheck);
        var actions = new WrapPanel { Orientation = Orientation.Horizontal };
        check.Margin = new(0, 0, 10, 10);
        install.Margin = new(0, 0, 0, 10);
        actions.Children.Add(check);
        actions.Children.Add(install);
        panel.Children.Add(actions);
        // Horizontal scrolling is disabled, so the wrapping text blocks wrap to the window width.
        var scroller = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        Grid.SetColumn(scroller, 1);
        shell.Children.Add(scroller);
        Content = shell;

        check.Click += async (_, _) => await updates.Check(false);
        install.Click += async (_, _) => await installUpdate();
        automatic.IsChecked = updates.Settings.AutomaticallyCheckForUpdates;
        automatic.IsCheckedChanged += (_, _) =>
        {
            var requested = automatic.IsChecked == true;
            // Only a real change is sent on. If SetAutomaticChecks refuses it, the box is reset to
            // the stored value. That reset raises this handler again, but the value then matches
            // the setting, so nothing more happens.
            if (requested != updates.Settings.AutomaticallyCheckForUpdates && !updates.SetAutomaticChecks(requested))
                automatic.IsChecked = updates.Settings.AutomaticallyCheckForUpdates;
        };
        updates.Changed += Refresh;
        // Unsubscribes so a closed window is no longer refreshed by update changes.
        Closed += (_, _) => updates.Changed -= Refresh;
        Refresh();
    }
    private static TextBlock Text(string value, double size = 13) => new() { Text = value, FontSize = size, Foreground = Palette.Text, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private void Refresh()
    {
        message.Text = updates.Message;
        // Shows "Never" until a check has succeeded; otherwise shows local time in the short "g"
        // date-time format.
        lastCheck.Text = $"Last successful check  {(updates.Settings.LastUpdateCheck is null ? "Never" : updates.Settings.LastUpdateCheck.Value.ToLocalTime().ToString("g"))}";
        lastCheck.Foreground = Palette.Muted;
        // Checking needs an installed app and no operation in progress. Install appears only once
        // a version is available, and it is disabled while work is in progress.
        check.IsEnabled = updates.IsInstalled && !updates.Working && !updates.Applying;
        install.IsVisible = updates.AvailableVersion != null;
        install.IsEnabled = !updates.Working && !updates.Applying;
    }
}
