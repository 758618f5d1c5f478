/*
 * LauncherSettings keeps the radio volume in settings.json under the local application data
 * folder, pointed here at a temporary folder (on Linux it follows XDG_DATA_HOME).
 */
using L2Launcher.Services;
namespace L2Launcher.Tests;
public class LauncherSettingsTests
{
    [Fact]
    public void RadioVolume_is_read_back_from_the_file_and_defaults_to_40()
    {
        string data=TestKey.Folder(),file=Path.Combine(data,"SelleNo","settings.json");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME",data);
        Assert.Equal(40,LauncherSettings.RadioVolume);
        LauncherSettings.RadioVolume=73;
        Assert.True(File.Exists(file));
        Assert.Equal(73,LauncherSettings.RadioVolume);
        File.WriteAllText(file,"{\"RadioVolume\":");
        Assert.Equal(40,LauncherSettings.RadioVolume);
    }
}
