/*
 * Turns a downloaded update list into ManifestFile records, but only after its RSA-PSS signature
 * checks out, its freshness window holds and every entry passes its own rules.
 * ValidateRelativePath and Destination keep each listed path inside the client folder. Destination
 * also refuses any existing directory link along the way, so install targets should be resolved
 * through it.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using L2Launcher.Models;
namespace L2Launcher.Services;
public static class SignedRelease
{
    public const int MaxManifestBytes=4194304;
    public static List<ManifestFile> Verify(byte[] content,byte[] signature,DateTimeOffset now)
    {
        // The signature must be exactly 384 bytes, which is the limit VerifiedManifestService sets
        // for the .sig download.
        if(content.Length==0||content.Length>MaxManifestBytes||signature.Length!=384)throw new InvalidDataException("Invalid signed update list.");
        using RSA key=RSA.Create(); key.ImportFromPem(GeneratedTrust.PublicKey);
        if(!key.VerifyData(content,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pss))throw new InvalidDataException("The update list's signature is not valid.");
        using MemoryStream stream=new(content,false);
        // DTDs are prohibited and no resolver is set, so parsing the signed XML never fetches
        // external content.
        var settings=new XmlReaderSettings { DtdProcessing=DtdProcessing.Prohibit, XmlResolver=null, MaxCharactersInDocument=MaxManifestBytes };
        using XmlReader reader=XmlReader.Create(stream,settings);
        XElement root=XDocument.Load(reader).Root??throw new InvalidDataException("Missing update list.");
        if(root.Name!="files"||(string?)root.Attribute("schema")!="2"||(string?)root.Attribute("project")!="selleno-classic306")throw new InvalidDataException("This update list is for a different client.");
        // Throws InvalidDataException when the attribute is absent; a value that is not a number
        // throws long.Parse's FormatException instead.
        long Number(XElement element,string attribute)=>long.Parse((string?)element.Attribute(attribute)??throw new InvalidDataException("Incomplete update list."),CultureInfo.InvariantCulture);
        long generated=Number(root,"generated"),expires=Number(root,"expires");
        // A list may be dated at most 300 seconds ahead of the local clock, must not have expired
        // yet, and may span at most 604800 seconds, which is seven days.
        if(generated>now.ToUnixTimeSeconds()+300||expires<=now.ToUnixTimeSeconds()||expires<=generated||expires-generated>604800)throw new InvalidDataException("The signed update list has expired or the PC clock is incorrect.");
        List<ManifestFile> files=new(); HashSet<string> paths=new(StringComparer.OrdinalIgnoreCase);
        foreach(XElement item in root.Elements())
        {
            if(item.Name!="critical"&&item.Name!="normal")throw new InvalidDataException("Unknown update entry.");
            string path=(string?)item.Attribute("path")??"";
            ValidateRelativePath(path);
            // Duplicates are found after forward slashes become backslashes and case is ignored,
            // so "Data/a.dll" and "data\A.DLL" collide.
            if(!paths.Add(path.Replace('/','\\')))throw new InvalidDataException("Duplicate update path.");
            string hash=(string?)item.Attribute("sha256")??"";
            if(hash.Length!=64||hash.Any(c=>!Uri.IsHexDigit(c)))throw new InvalidDataException("Missing SHA-256 checksum.");
            long size=Number(item,"size"); if(size<0||size>17179869184)throw new InvalidDataException("Invalid update size.");
            string? once=(string?)item.Attribute("once"); if(once!=null&&once is not("0"or"1"))throw new InvalidDataException("Invalid update policy.");
            // Every entry takes the list's generated time as ChangedAt and its expiry as
            // ManifestExpiresAt; the hash is stored in uppercase.
            files.Add(new() { Path=path.Replace('/','\\'),Hash=hash.ToUpperInvariant(),Size=size,ChangedAt=generated,ManifestExpiresAt=expires,IsCritical=item.Name=="critical",InstallOnce=once=="1" });
        }
        // The root's count attribute must equal the number of entries read, and that number must
        // be between 1 and 100000.
        if(files.Count==0||files.Count>100000||Number(root,"count")!=files.Count)throw new InvalidDataException("Incomplete update list.");
        return files;
    }
    public static void ValidateRelativePath(string path)
    {
        if(string.IsNullOrWhiteSpace(path)||path.Length>220||Path.IsPathRooted(path)||path.Any(c=>c<32||":*?\"<>|".Contains(c)))throw new InvalidDataException("Unsafe update path.");
        // Each segment is checked for a reserved device name using only the text before its first
        // dot, so "CON.txt" and "com1.log" are rejected while "COM0" and "CONSOLE" pass.
        foreach(string part in path.Replace('\\','/').Split('/')){ string upper=part.Split('.')[0].ToUpperInvariant(); bool bad=part.Length==0||part is "."or".."||part.EndsWith('.')||part.EndsWith(' ')||upper is "CON"or"PRN"or"AUX"or"NUL"||upper.Length==4&&(upper.StartsWith("COM")||upper.StartsWith("LPT"))&&upper[3] is>='1'and<='9'; if(bad)throw new InvalidDataException("Unsafe update path."); }
    }
    public static string Destination(string root,string relative)
    {
        ValidateRelativePath(relative); string fullRoot=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar); string full=Path.GetFullPath(Path.Combine(fullRoot,relative));
        if(!full.StartsWith(fullRoot+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Update path leaves the client folder.");
        // Walks upward from the target to the client root itself and rejects any existing file or
        // folder that is a reparse point.
        for(string? p=full;p!=null&&p.Length>=fullRoot.Length;p=Path.GetDirectoryName(p)) if((File.Exists(p)||Directory.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("The update path contains a directory link. Use a regular client folder.");
        return full;
    }
}
