/*
 * VerifiedManifestService against a small HttpListener on 127.0.0.1 serving an update list and
 * its .sig.
 */
using System.Net;
using System.Net.Sockets;
using L2Launcher.Services;
namespace L2Launcher.Tests;
public class VerifiedManifestServiceTests
{
    /// <summary>Serves the list at /files.xml and the given signature at /files.xml.sig.</summary>
    static async Task<T> Serving<T>(byte[] list,byte[] signature,Func<string,Task<T>> client)
    {
        var probe=new TcpListener(IPAddress.Loopback,0); probe.Start(); int port=((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        using var listener=new HttpListener(); listener.Prefixes.Add($"http://127.0.0.1:{port}/"); listener.Start();
        _=Task.Run(async()=>
        {
            while(listener.IsListening)
            {
                var ctx=await listener.GetContextAsync();
                byte[]? body=ctx.Request.Url!.AbsolutePath switch { "/files.xml"=>list, "/files.xml.sig"=>signature, _=>null };
                ctx.Response.StatusCode=body==null?404:200;
                if(body!=null)await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        return await client($"http://127.0.0.1:{port}/files.xml");
    }

    [Fact]
    public async Task LoadManifestAsync_returns_the_verified_entries()
    {
        byte[] list=SignedReleaseTests.List(SignedReleaseTests.Entry,1);
        var files=await Serving(list,TestKey.Sign(list),url=>new VerifiedManifestService(new HttpClient()).LoadManifestAsync(url));
        Assert.Equal("a.dll",Assert.Single(files).Path);
    }

    [Fact]
    public async Task LoadManifestAsync_refuses_a_signature_over_384_bytes()
    {
        byte[] list=SignedReleaseTests.List(SignedReleaseTests.Entry,1);
        var error=await Serving(list,[..TestKey.Sign(list),0],url=>Assert.ThrowsAsync<InvalidDataException>(()=>new VerifiedManifestService(new HttpClient()).LoadManifestAsync(url)));
        Assert.Contains("too large",error.Message);
    }
}
