/*
 * SignedRelease: a signed update list becomes ManifestFiles only when its signature, freshness
 * window and entries pass; listed paths stay inside the client folder.
 */
using System.Text;
using L2Launcher.Services;
namespace L2Launcher.Tests;
public class SignedReleaseTests
{
    const string Hash="abcdef0123456789abcdef0123456789abcdef0123456789abcdef0123456789";
    public const string Entry="<normal path=\"a.dll\" sha256=\""+Hash+"\" size=\"1\"/>";
    static readonly DateTimeOffset Now=DateTimeOffset.UtcNow;

    /// <summary>An update list generated genOffset seconds from now, valid for lifetime seconds.</summary>
    public static byte[] List(string entries,int count,long genOffset=-60,long lifetime=3600,string project="selleno-classic306",string schema="2")
    {
        long generated=Now.ToUnixTimeSeconds()+genOffset;
        return Encoding.UTF8.GetBytes($"<files schema=\"{schema}\" project=\"{project}\" generated=\"{generated}\" expires=\"{generated+lifetime}\" count=\"{count}\">{entries}</files>");
    }

    [Fact]
    public void Verify_returns_the_signed_entries()
    {
        byte[] list=List("<critical path=\"system/L2.exe\" sha256=\""+Hash+"\" size=\"10\" once=\"1\"/><normal path=\"data\\b.dat\" sha256=\""+Hash.ToUpperInvariant()+"\" size=\"0\"/>",2);
        var files=SignedRelease.Verify(list,TestKey.Sign(list),Now);
        Assert.Equal(2,files.Count);
        Assert.Equal(("system\\L2.exe",Hash.ToUpperInvariant(),10L,true,true),(files[0].Path,files[0].Hash,files[0].Size,files[0].IsCritical,files[0].InstallOnce));
        Assert.Equal(("data\\b.dat",false,false),(files[1].Path,files[1].IsCritical,files[1].InstallOnce));
    }

    [Fact]
    public void Verify_refuses_a_list_changed_after_signing()
    {
        byte[] list=List(Entry,1),signature=TestKey.Sign(list);
        list[^2]^=1;
        Assert.Throws<InvalidDataException>(()=>SignedRelease.Verify(list,signature,Now));
    }

    [Theory]
    [InlineData(Entry,1,400,3600,"selleno-classic306","2")]   // generated too far ahead
    [InlineData(Entry,1,-3600,3600,"selleno-classic306","2")] // expired
    [InlineData(Entry,1,-60,604801,"selleno-classic306","2")] // window over seven days
    [InlineData(Entry,1,-60,3600,"other","2")]
    [InlineData(Entry,1,-60,3600,"selleno-classic306","1")]
    [InlineData("<normal path=\"Data/a.dll\" sha256=\""+Hash+"\" size=\"1\"/><normal path=\"data\\A.DLL\" sha256=\""+Hash+"\" size=\"1\"/>",2,-60,3600,"selleno-classic306","2")]
    [InlineData(Entry,2,-60,3600,"selleno-classic306","2")]
    [InlineData(Entry+"<script path=\"b.dll\" sha256=\""+Hash+"\" size=\"1\"/>",2,-60,3600,"selleno-classic306","2")]
    public void Verify_refuses_a_signed_list_that_breaks_a_rule(string entries,int count,long genOffset,long lifetime,string project,string schema)
    {
        byte[] list=List(entries,count,genOffset,lifetime,project,schema);
        Assert.Throws<InvalidDataException>(()=>SignedRelease.Verify(list,TestKey.Sign(list),Now));
    }

    [Theory]
    [InlineData("system/CON.txt")]
    [InlineData("com1.log")]
    [InlineData("system/../../x.dll")]
    [InlineData("/etc/x.dll")]
    public void ValidateRelativePath_refuses_unsafe_paths(string path)
    {
        Assert.Throws<InvalidDataException>(()=>SignedRelease.ValidateRelativePath(path));
    }

    [Fact]
    public void Destination_refuses_a_path_through_a_link_inside_the_client_folder()
    {
        string root=TestKey.Folder(),outside=TestKey.Folder();
        Directory.CreateSymbolicLink(Path.Combine(root,"system"),outside);
        Assert.Equal(Path.Combine(root,"data","a.dll"),SignedRelease.Destination(root,"data/a.dll"));
        Assert.Throws<InvalidDataException>(()=>SignedRelease.Destination(root,"system/a.dll"));
    }
}
