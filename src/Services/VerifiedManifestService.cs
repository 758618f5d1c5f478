/*
 * Downloads an update list and its .sig file under size caps, then passes both to
 * SignedRelease.Verify, so entries are returned only after the signature and contents pass.
 */
using System.IO;
using System.Net.Http;
using L2Launcher.Models;
namespace L2Launcher.Services;
public sealed class VerifiedManifestService
{
    private readonly HttpClient _http;
    public VerifiedManifestService(HttpClient httpClient){_http=httpClient;}
    /// <summary>
    /// Rejects an oversized declared Content-Length up front and also counts bytes while streaming,
    /// so a response with no length header still cannot exceed the maximum.
    /// </summary>
    private async Task<byte[]> Bounded(string url,int maximum,CancellationToken cancel)
    {
        using HttpResponseMessage response=await _http.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,cancel);
        response.EnsureSuccessStatusCode(); if(response.Content.Headers.ContentLength>maximum)throw new InvalidDataException("Update response is too large.");
        Stream source=await response.Content.ReadAsStreamAsync(cancel);
        await using(source.ConfigureAwait(false))
        {
        using MemoryStream output=new(); byte[] buffer=new byte[16384]; int read;
        while((read=await source.ReadAsync(buffer,cancel))!=0){ if(output.Length+read>maximum)throw new InvalidDataException("Update response is too large."); output.Write(buffer,0,read); }
        return output.ToArray();
        }
    }
    public async Task<List<ManifestFile>> LoadManifestAsync(string manifestUrl,CancellationToken cancellationToken=default)
    {
        byte[] content=await Bounded(manifestUrl,SignedRelease.MaxManifestBytes,cancellationToken);
        // The signature is fetched from the list's URL with ".sig" appended and may be at most 384
        // bytes.
        byte[] signature=await Bounded(manifestUrl+".sig",384,cancellationToken);
        return SignedRelease.Verify(content,signature,DateTimeOffset.UtcNow);
    }
}
