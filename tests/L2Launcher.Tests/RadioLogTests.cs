/*
 * RadioLog creates its folder, appends lines and rolls the file over to ".1" past 200 KB.
 */
using L2Launcher.Services;
namespace L2Launcher.Tests;
public class RadioLogTests
{
    [Fact]
    public void Write_creates_the_folder_and_rolls_over_past_200_KB()
    {
        string path=Path.Combine(TestKey.Folder(),"SelleNo","launcher.log");
        var log=new RadioLog(path);
        log.Write("first");
        Assert.EndsWith("] first"+Environment.NewLine,File.ReadAllText(path));
        File.AppendAllText(path,new string('x',200*1024));
        log.Write("second");
        Assert.Contains("] first",File.ReadAllText(path+".1"));
        Assert.Single(File.ReadAllLines(path),l=>l.EndsWith("] second"));
    }
}
