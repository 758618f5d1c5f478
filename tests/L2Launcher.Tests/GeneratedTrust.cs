/*
 * The tests' own signing key: the public half stands in for src/Services/GeneratedTrust.cs (whose
 * private key is the maker's and is not here), and TestKey signs lists and approvals with the
 * private half, as the services require (RSA-PSS over SHA-256, 384-byte signatures).
 */
using System.Security.Cryptography;
namespace L2Launcher.Services;
public static class GeneratedTrust
{
    public const string PublicKey="-----BEGIN PUBLIC KEY-----\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAiFCdXFZ1ItyF7975zj98\n4jNf14ctOtpSSmZi4xVEUMmj0Ck++RnUrk0ZLaDMfqTWsgeNAzJKVjdcX1qGW34G\nx6N9JiTNIfVQ7zW/aMLJ8faQnayDfxTk65dz7grWq+KF25mykpQZtrC4jZ2Yb6Sm\naS0g53edybU4+KJGKmT85bx9rl5vwHd1tR9E2PassvFDL/8FcQqDaGgXtcZKXaBn\nNIeXZc9A8JODRPk2Q1in7BFFpFKCMOMu+wGu8ORV4ic1+JLMBVjqRDHt7t51Hrq6\n6HghUuW0mHDE3QhzxGZgfbeQC0wgiZJxkzLyfawrNRf6VSV7EZNAGqwOnYrzNLWZ\nVkmLeCwhNSnraXvLrAlNLV4R8jekwyOQTQOpScy1d+70Q1R8C0ZH3zRCKn4t8zhG\nuPmxQt0YLdPy56QFTBW+GESDdrbe8+CyLTxhJ1H9o+UOC51JVr4n4DT7K3p8y2gg\nOGO151rrDT+S0DjCfk7wAPqK4pD9geOFFj5DHXRd+HlVAgMBAAE=\n-----END PUBLIC KEY-----";
}
static class TestKey
{
    const string PrivateKey=@"-----BEGIN PRIVATE KEY-----
MIIG/QIBADANBgkqhkiG9w0BAQEFAASCBucwggbjAgEAAoIBgQCIUJ1cVnUi3IXv
3vnOP3ziM1/Xhy062lJKZmLjFURQyaPQKT75GdSuTRktoMx+pNayB40DMkpWN1xf
WoZbfgbHo30mJM0h9VDvNb9owsnx9pCdrIN/FOTrl3PuCtar4oXbmbKSlBm2sLiN
nZhvpKZpLSDnd53JtTj4okYqZPzlvH2uXm/Ad3W1H0TY9qyy8UMv/wVxCoNoaBe1
xkpdoGc0h5dlz0Dwk4NE+TZDWKfsEUWkUoIw4y77Aa7w5FXiJzX4kswFWOpEMe3u
3nUeurroeCFS5bSYcMTdCHPEZmB9t5ALTCCJknGTMvJ9rCs1F/pVJXsRk0AarA6d
ivM0tZlWSYt4LCE1Ketpe8usCU0tXhHyN6TDI5BNA6lJzLV37vRDVHwLRkffNEIq
fi3zOEa4+bFC3Rgt0/LnpAVMFb4YRIN2tt7z4LItPGEnUf2j5Q4LnUlWvifgNPsr
enzLaCA4Y7XnWusNP5LQOMJ+TvAA+orikP2B44UWPkMddF34eVUCAwEAAQKCAYA8
rL1OY4FiEgxf97zza9j3imyHr7iXMKReT3KGp2mwGACdYC6SjEfZiaHCaId9e3vA
5JGEsbba52trWgzh3pe/9up2tvzDt8DdqOvZApMG63v1YttpDnDS2KgWdaaV/Y8d
by1IBznm0oRjLJm0X/JecGLsBJcsOEjyirB2oFrdG2hJ2+kcH1A6XX+0nx/Bypfg
XkAaz9Yr++FJ3MgvIn2tqQjfnT/HlbFhWxgnI+gisJFyEfO3NPgta9NlkA0WS+MY
w0quxOYaIxBkdlGcg6fSmcXJBixaEZGekpWf67iz514hY6GdPzmamGKndY74xlmj
RqjSfCs4t1fKPnwsqF2ACk4fvHbtRZc2g/0yWQb+y/L3e+6V47b8Sq3oBYBya1bO
lEWuZpuKB8EvtIN2wYLD19ivhgji4nkiZ1UQZjEcGW2TRvhUUly9yg9jwZfZRgHp
jGCmaUIwpNmi5vcH48v5OR/SA4Vuxb/lJHX0cQ3GNeci0Zd+7u9sHqHxe6S7xkUC
gcEAu7Knv2VM5KKTPKqIVCJwWAz14LY2UuQq61cri59d9h7djrdaCFL+pvRR61rI
CdnOtr0XL1AG5Y3ZjnQgQBBqU74tuSYfYm6oHdPW730CSz/DKCFnDzPc6GBQgfpz
nTopegVfTEPDZ04FzrrFdDDCysRFEyFMNcJoDmLOcTeLHxpKtmPBILCOhOM7NbpI
YOtnIAQu2i6NwtStZXsFTYMsJHEig5xoNYdrwOvc9gxcrGndb8Ve51bVva8t8nWf
UxvrAoHBALnrSHkZ02xhSQaVxmGJd0ZYZ1EMXnmFO30PUEGKma3ihO7zMdNfoZgl
V4OZVjH/Vy0yZD4MlnFpbedXSaXKIyZ084Xnt0QVn5lPy+QLzWzopUWAnMOrNNhw
LpJGvl3arykmNu+km5QMt0cQUXLQSNA3Xb84k6n4HB2+/oiykehju4yInhKPoy2R
NOq65NPtT8M3xxU1bMwTkv2a6e4T0U7QpeENKABZkcrfPdyoQB/RAFsw1lodEhmX
f4e06WOvvwKBwH1dpZc71PD8+XTSvj3bxse42F1ftscEqPoJfgdCyaKDGR6irlrS
/E2M8E5Pkz6pIN2DTMIIJKMcbIwuWgAQNsR6SNXadansGRPbEztgdrDGBNaAAPLx
hAIdmohGPQRt/ZgHkJBCznfocA6VRx8FFoYSM8TEP7/EenXpXtPV8nEywWYzGKJ5
6qctkrWfF4rMkFOdF6IY6AySusIGOhN8onYwronTZPMj4T+5Chu5RAjQqNtnq6y+
ngKUyA6iq2j6QwKBwHAOS2QSGMfd6vG5HBR1khon9j13QwnjL3O04x5dtzqCqLSM
h59qqC7XcuOya60+xQBMuvZbB+HbNY6VoaH3LzBilNREUMUMc2EoIy+TnYDix5oY
ZmPYsMUy+B7Z3Kscvy4CBmJxyAN3lo+SWkTlHL3CYRJ7uyRakjergiZJ2n9CfSu6
u+tb/3HbbxV7B6hkBAsZdzhlNunZcmLAF/aSozjpsNDv6Qgs9B5eZx6zmdKTWa+c
w9UUaHBcS1UzyOd4aQKBwQCGmrZWIS3FLztyN54pVdls1nw8ffCjo42xfIDBapXC
mZ9KiMLZhkKwuznmDJUoWDzHdXL/FeJckBG/fIzmuEs2kUEcQoKdRFag2mh1gRV9
BvKtO3kuP9rwIw1/KPbW6w+L3prrkanxEnWiL6emAtkaaKYLG+C8gbpvICzE5q9K
yAnGMDm5TCzv3b/Pv2gp1r1qas8T9AvMCdW58V16QHGfJYLWLjUxhcHOCn2dGfJ7
gZq7TTAatc9UfHcH9+ksRvQ=
-----END PRIVATE KEY-----";
    public static byte[] Sign(ReadOnlySpan<byte> data)
    {
        using RSA key=RSA.Create(); key.ImportFromPem(PrivateKey);
        return key.SignData(data.ToArray(),HashAlgorithmName.SHA256,RSASignaturePadding.Pss);
    }
    /// <summary>A fresh folder under the temp folder for one test.</summary>
    public static string Folder()=>Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),"l2l-"+Guid.NewGuid().ToString("N"))).FullName;
}
