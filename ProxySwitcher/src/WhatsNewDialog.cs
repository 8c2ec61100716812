using System.Windows;
using System.Windows.Controls;
using ProxySwitcher.Core;

namespace ProxySwitcher;

/// <summary>
/// Shows the installed version with its release notes and, when a newer one is known, the available version.
/// </summary>
internal sealed class WhatsNewDialog : Window
{
    internal WhatsNewDialog(Version installedVersion, Version? availableVersion)
    {
        SetResourceReference(StyleProperty, typeof(Window));
        Title = "Что нового в ProxySwitcher";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        // The owner may be null (window hidden in the tray), so the dialog then centres on screen.
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;

        var panel = new StackPanel { Margin = new Thickness(24) };
        Content = panel;
        panel.Children.Add(new TextBlock
        {
            Text = "Что нового",
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 10)
        });
        panel.Children.Add(new TextBlock { Text = "Установлена версия " + Describe(installedVersion), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
        foreach (string note in ReleaseChangelog.EntriesFor(installedVersion))
            panel.Children.Add(new TextBlock { Text = "• " + note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
        if (availableVersion is not null && availableVersion > installedVersion)
            panel.Children.Add(new TextBlock { Text = "Доступна версия " + Describe(availableVersion) + ". Установить её можно в разделе «Система».", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
        var close = new Button { Content = "Закрыть", IsDefault = true, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        panel.Children.Add(close);
    }

    private static string Describe(Version version)
        => ReleaseChangelog.TryResolvePublicVersion(version, out string display)
            ? display
            : AppVersionInfo.FormatForDisplay(version);
}
