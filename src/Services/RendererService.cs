/*
 * Checks that a chosen graphics mode can run. Its launcher files must exist and match fixed
 * SHA-256 digests, no conflicting files may sit directly in the system folder, and the computer
 * must be able to create the matching Direct3D device. Validate does the disk checks first and
 * calls Supports last, so a missing or altered file is reported before any device is created.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
namespace L2Launcher.Services;
public static class RendererService
{
    public const string WrapperHash = "6A0CA214784BE04B7C8B547105AA9D79ACF4DC26C0B6F8702B437DDCA54058B2";
    public const string BootstrapHash = "0F96993502DA4F5E63FA0152CAB363B866D6877E5631FE278A9CF4ED8C887FE2";
    [DllImport("d3d11.dll",ExactSpelling=true)] private static extern int D3D11CreateDevice(nint adapter,uint driverType,nint software,uint flags,uint[] featureLevels,uint count,uint sdkVersion,out nint device,out uint featureLevel,out nint context);
    [DllImport("d3d12.dll",ExactSpelling=true)] private static extern int D3D12CreateDevice(nint adapter,uint featureLevel,ref Guid iid,out nint device);
    /// <summary>
    /// Any value other than exactly "dx12" becomes "dx11", so "DX12" or an empty string yields
    /// "dx11".
    /// </summary>
    public static string Normalize(string mode)=>mode=="dx12"?"dx12":"dx11";
    public static string Arguments(string mode)=>"--renderer="+Normalize(mode);
    public static void Validate(string systemDirectory,string mode)
    {
        // Only the exact strings "dx11" and "dx12" pass; "DX12" normalizes to "dx11", differs from
        // the input, and throws.
        if(mode!=Normalize(mode))throw new InvalidOperationException("Unknown graphics mode.");
        string boot=Path.Combine(systemDirectory,"SelleNo.exe");
        if(!File.Exists(boot)||!MatchesHash(boot,BootstrapHash))throw new InvalidOperationException("The client needs the matching graphics update. Run Full Check to update it.");
        string source=Path.Combine(systemDirectory,"Renderers","dgVoodoo");
        string wrapper=Path.Combine(source,"D3D9.dll");
        if(!File.Exists(wrapper)||!File.Exists(Path.Combine(source,mode+".conf")))throw new InvalidOperationException("Graphics files are missing. Run Full Check to repair them.");
        if(!MatchesHash(wrapper,WrapperHash))throw new InvalidOperationException("Graphics files need repair. Run Full Check to repair them.");
        // Either of these files directly in the system folder blocks the mode, even after all of
        // the mode's own files have passed.
        foreach(string active in new[] { "D3D9.dll", "dgVoodoo.conf" }) if(File.Exists(Path.Combine(systemDirectory,active)))throw new InvalidOperationException("Another graphics mod is installed in system_en. Remove that mod before selecting DirectX 11 or 12.");
        if(!Supports(mode))throw new InvalidOperationException((mode=="dx12"?"DirectX 12":"DirectX 11")+" is not available on this computer. Update your graphics driver or select the other graphics mode.");
    }
    /// <summary>
    /// Compares the uppercase hex of the file's SHA-256 ordinally, so the expected constants must
    /// be written in uppercase.
    /// </summary>
    private static bool MatchesHash(string path,string expected) { using FileStream input=File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(input)).Equals(expected,StringComparison.Ordinal); }
    public static bool Supports(string mode)
    {
        if(mode is not("dx11" or "dx12"))return false;
        // Both handles start at zero, so the finally block releases only the ones a successful
        // call filled in.
        nint device=nint.Zero,context=nint.Zero;
        try
        {
            if(mode=="dx12")
            {
                Guid d3d12=new Guid("189819f1-1db6-4b57-be54-1821339b85f7");
                return D3D12CreateDevice(nint.Zero,0xb000,ref d3d12,out device)>=0;
            }
            // A non-negative HRESULT counts as support; a missing DLL or export is caught below
            // and also reports false.
            return D3D11CreateDevice(nint.Zero,1,nint.Zero,0,new uint[] { 0xb000 },1,7,out device,out _,out context)>=0;
        }
        catch(DllNotFoundException) { return false; }
        catch(EntryPointNotFoundException) { return false; }
        finally { if(context!=nint.Zero)Marshal.Release(context); if(device!=nint.Zero)Marshal.Release(device); }
    }
}
