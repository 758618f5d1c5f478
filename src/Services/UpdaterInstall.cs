/*
 * Installs the updater executable and its approval blob into a folder. The approval must carry a
 * valid RSA-PSS signature, be inside its time window and name the executable's SHA-256. Install
 * skips copying when the same approval and a matching executable are already present. Otherwise it
 * writes temporary files, backs up the current pair, swaps both in, and restores from the backups
 * if a later step throws.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
namespace L2Launcher.Services;
public static class UpdaterInstall
{
    public const string ExecutableName="SelleNo Launcher.exe";
    public static void VerifyApproval(byte[] policy,Stream executable,DateTimeOffset now)
    {
        // The 440-byte layout is as follows: bytes 0–55 are signed and hold the tag, the generated
        // time at 8, the expiry at 16 and the executable's SHA-256 at 24, while bytes 56–439 hold
        // the signature.
        if(policy.Length!=440||!policy.AsSpan(0,8).SequenceEqual("MPRUN001"u8))throw new InvalidDataException("Invalid updater approval.");
        using RSA key=RSA.Create(); key.ImportFromPem(GeneratedTrust.PublicKey);
        if(!key.VerifyData(policy.AsSpan(0,56),policy.AsSpan(56),HashAlgorithmName.SHA256,RSASignaturePadding.Pss))throw new InvalidDataException("Updater approval signature is invalid.");
        ulong generated=BinaryPrimitives.ReadUInt64LittleEndian(policy.AsSpan(8)),expires=BinaryPrimitives.ReadUInt64LittleEndian(policy.AsSpan(16)),current=(ulong)now.ToUnixTimeSeconds();
        // Allows 300 seconds of clock skew and an approval lifetime of at most 31622400 seconds,
        // which is 366 days.
        if(generated>current+300||expires<=current||expires<=generated||expires-generated>31622400)throw new InvalidDataException("Updater approval has expired. Download the current updater.");
        // Hashing starts from position 0 and the stream is rewound afterwards, so Install can copy
        // the same stream it has just verified.
        executable.Position=0; if(!CryptographicOperations.FixedTimeEquals(SHA256.HashData(executable),policy.AsSpan(24,32)))throw new InvalidDataException("Please download the current SelleNo updater before installing here.");
        executable.Position=0;
    }
    public static string Install(string folder,string sourceExecutable,byte[] policy,string backupFolder)
    {
        InstallLocation.CheckDedicatedPath(folder); IntegrityCache.NoLinks(sourceExecutable); IntegrityCache.NoLinks(backupFolder);
        using FileStream source=new(sourceExecutable,FileMode.Open,FileAccess.Read,FileShare.Read); VerifyApproval(policy,source,DateTimeOffset.UtcNow);
        Directory.CreateDirectory(folder); Directory.CreateDirectory(backupFolder);
        string destination=SignedRelease.Destination(folder,ExecutableName),policyDestination=SignedRelease.Destination(folder,"LorsaLix.trust");
        if(File.Exists(destination)&&File.Exists(policyDestination))
        {
            using FileStream installed=new(destination,FileMode.Open,FileAccess.Read,FileShare.Read);
            using FileStream activePolicy=new(policyDestination,FileMode.Open,FileAccess.Read,FileShare.Read);
            if(activePolicy.Length==policy.Length)
            {
                byte[] active=new byte[policy.Length]; activePolicy.ReadExactly(active);
                if(CryptographicOperations.FixedTimeEquals(active,policy))
                {
                    // An installed executable that no longer matches the approval throws here, the
                    // exception is swallowed, and control falls through to a fresh install.
                    try { VerifyApproval(policy,installed,DateTimeOffset.UtcNow); return destination; }
                    catch(InvalidDataException) { }
                }
            }
        }
        string temp=destination+"."+Guid.NewGuid().ToString("N")+".part",policyTemp=policyDestination+"."+Guid.NewGuid().ToString("N")+".part";
        // These flags drive the rollback: only a file that was actually replaced is restored from
        // backup, or deleted if it did not exist before.
        bool hadExecutable=File.Exists(destination),hadPolicy=File.Exists(policyDestination),replacedExecutable=false,replacedPolicy=false;
        try
        {
            using(FileStream output=new(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)) source.CopyTo(output);
            File.WriteAllBytes(policyTemp,policy);
            if(hadExecutable)File.Copy(destination,Path.Combine(backupFolder,ExecutableName));
            if(hadPolicy)File.Copy(policyDestination,Path.Combine(backupFolder,"LorsaLix.trust"));
            // The executable is moved before the approval, so if the second move fails, the catch
            // block restores only the executable.
            File.Move(temp,destination,true); replacedExecutable=true;
            File.Move(policyTemp,policyDestination,true); replacedPolicy=true;
            return destination;
        }
        catch
        {
            if(replacedPolicy)
            {
                if(hadPolicy)File.Copy(Path.Combine(backupFolder,"LorsaLix.trust"),policyDestination,true); else File.Delete(policyDestination);
            }
            if(replacedExecutable)
            {
                if(hadExecutable)File.Copy(Path.Combine(backupFolder,ExecutableName),destination,true); else File.Delete(destination);
            }
            throw;
        }
        finally { if(File.Exists(temp))File.Delete(temp); if(File.Exists(policyTemp))File.Delete(policyTemp); }
    }
}
