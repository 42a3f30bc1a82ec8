using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using MineLin.Desktop;
using Xunit;

namespace MineLin.Tests;

public sealed class MainWindowTests
{
    [AvaloniaFact]
    public void MainWindowOpensOnSignInWithItsNamedControls()
    {
        var folder = Directory.CreateTempSubdirectory("minelin-window-").FullName;
        var model = new MainModel(null, folder, new MemorySecrets());
        var window = new MainWindow(model);
        window.Show();
        foreach (var name in new[] { "VideoSurface", "Video", "LaunchOverlay", "SeekBar", "SeekPreview", "VolumeBar", "MuteButton",
            "PlayPauseIcon", "FullscreenButton", "CompactButton", "TracksButton", "SettingsButton", "OsdToast", "ChannelNumberHost",
            "PlayerOverlay", "TopBar", "BottomBar", "EndCard", "ErrorToast", "QualityInfo", "SidePanel", "ChannelsPage", "GuidePage",
            "PanelSearch", "PanelChannelList", "PanelEpisodeList", "NavigationPanel", "ShellGrid", "ContentGrid", "ShellStatus" })
            Assert.NotNull(window.FindControl<Control>(name));
        Assert.True(model.LoginVisible);
        Assert.False(window.FindControl<Control>("NavigationPanel")!.IsEffectivelyVisible);
        window.Close();
    }
}
