/*
 * UpdaterInstall with its approvals, and the checks Install starts with: InstallLocation (a folder
 * of its own) and IntegrityCache (no links).
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using L2Launcher.Services;
namespace L2Launcher.Tests;
public class UpdaterInstallTests
{
    /// <summary>A 440-byte approval for exe, generated genOffset seconds from now, valid for lifetime seconds.</summary>
    static byte[] Approval(byte[] exe,long genOffset=-60,long lifetime=3600)
    {
        byte[] policy=new byte[56]; "MPRUN001"u8.CopyTo(policy);
        long generated=DateTimeOffset.UtcNow.ToUnixTimeSeconds()+genOffset;
        BinaryPrimitives.WriteUInt64LittleEndian(policy.AsSpan(8),(ulong)generated);
        BinaryPrimitives.WriteUInt64LittleEndian(policy.AsSpan(16),(ulong)(generated+lifetime));
        SHA256.HashData(exe).CopyTo(policy.AsSpan(24));
        return [..policy,..TestKey.Sign(policy)];
    }

    static string Exe(string folder,byte[] content) { string path=Path.Combine(folder,"source-"+Guid.NewGuid().ToString("N")+".exe"); File.WriteAllBytes(path,content); return path; }

    static string[] Contents(string folder)=>Directory.GetFiles(folder).Select(f=>Path.GetFileName(f)+":"+Convert.ToHexString(File.ReadAllBytes(f))).Order().ToArray();

    [Fact]
    public void Install_writes_the_pair_keeps_it_when_current_and_backs_it_up_when_replaced()
    {
        string work=TestKey.Folder(),folder=Path.Combine(work,"updater"),backup=Path.Combine(work,"backup");
        byte[] first=[1,2,3],second=[4,5,6],firstApproval=Approval(first),secondApproval=Approval(second);
        Assert.Equal(Path.Combine(folder,UpdaterInstall.ExecutableName),UpdaterInstall.Install(folder,Exe(work,first),firstApproval,backup));
        UpdaterInstall.Install(folder,Exe(work,first),firstApproval,backup);
        Assert.Empty(Directory.GetFiles(backup));
        UpdaterInstall.Install(folder,Exe(work,second),secondApproval,backup);
        Assert.Equal(second,File.ReadAllBytes(Path.Combine(folder,UpdaterInstall.ExecutableName)));
        Assert.Equal(secondApproval,File.ReadAllBytes(Path.Combine(folder,"LorsaLix.trust")));
        Assert.Equal(first,File.ReadAllBytes(Path.Combine(backup,UpdaterInstall.ExecutableName)));
        Assert.Equal(firstApproval,File.ReadAllBytes(Path.Combine(backup,"LorsaLix.trust")));
    }

    [Theory]
    [InlineData(false,-60,3600)]  // approval names another exe
    [InlineData(true,-7200,3600)] // expired
    public void Install_refuses_an_approval_that_does_not_hold_and_leaves_the_folder(bool sameExe,long genOffset,long lifetime)
    {
        string work=TestKey.Folder(),folder=Path.Combine(work,"updater"),backup=Path.Combine(work,"backup");
        UpdaterInstall.Install(folder,Exe(work,[1]),Approval([1]),backup);
        string[] before=Contents(folder);
        Assert.Throws<InvalidDataException>(()=>UpdaterInstall.Install(folder,Exe(work,[2]),Approval(sameExe?[2]:[3],genOffset,lifetime),backup));
        Assert.Equal(before,Contents(folder));
    }

    [Fact]
    public void Install_rolls_the_executable_back_when_the_approval_cannot_be_placed()
    {
        string work=TestKey.Folder(),folder=Path.Combine(work,"updater"),backup=Path.Combine(work,"backup");
        Directory.CreateDirectory(Path.Combine(folder,"LorsaLix.trust"));
        File.WriteAllBytes(Path.Combine(folder,UpdaterInstall.ExecutableName),[9]);
        Assert.ThrowsAny<IOException>(()=>UpdaterInstall.Install(folder,Exe(work,[1]),Approval([1]),backup));
        Assert.Equal([UpdaterInstall.ExecutableName+":09"],Contents(folder));
    }

    [Theory]
    [InlineData("link")]
    [InlineData("temp")]
    [InlineData("root")]
    [InlineData("relative")]
    public void Install_refuses_a_linked_source_and_a_shared_folder(string kind)
    {
        string work=TestKey.Folder(),source=Exe(work,[1]),folder=Path.Combine(work,"updater");
        if(kind=="link") { string link=Path.Combine(work,"link.exe"); File.CreateSymbolicLink(link,source); source=link; }
        else folder=kind switch { "temp"=>Path.GetTempPath(), "root"=>Path.GetPathRoot(work)!, _=>"updater" };
        Assert.Throws<InvalidDataException>(()=>UpdaterInstall.Install(folder,source,Approval([1]),Path.Combine(work,"backup")));
        Assert.False(File.Exists(Path.Combine(folder,UpdaterInstall.ExecutableName)));
    }
}
