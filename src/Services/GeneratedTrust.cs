/*
 * Holds the PEM public key used to check update lists and updater approvals.
 */
namespace L2Launcher.Services;
public static class GeneratedTrust
{
    /// <summary>
    /// SignedRelease.Verify and UpdaterInstall.VerifyApproval both import this key and require
    /// 384-byte RSA-PSS signatures over SHA-256.
    /// </summary>
    public const string PublicKey="-----BEGIN PUBLIC KEY-----\r\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAqUVC6jWIY3JSv/yNxPsm\r\nlWZ3lQGBJ8Dm5kJsFOm5G2TFRKPXSzNnjM0kZyZmKXjuTUH1yhyTVV/c+DtT8Xgt\r\nOHqzc0EVdH/TCc+jGvMq/iEnA4Sp5UFnG3X2HOPThdbBRlZ231Pw8w6m7sWvnNTC\r\n1do13f+45PUThq15icog+l3i6nZ3GWsaSqmrmjxoXyzngkpoxM7+BThBmFq3R5LD\r\ntUm9HjX69Iwvq0TINu3d14FLXStFBu1q/RhzgGfWnv3eIoYRANA9zn3N8Nhnjqxc\r\njeIACSKQjF9j6GEGUX4NlkVQ3hwiAdFezW2bcS6qw/cP9qyaIisqd4YgTzeNvYkR\r\ndiKGMdPSlg4VB4By7/nwQoOBebt0PnLbLt3P9ejsu1M9MlLm5niQyYw7DniGUk1V\r\nALXNNi/2Rp4SPOSXEz9phSQXjYaygVasiaT4816EZBo1laqT53M8XzV8nkknGU7A\r\ngmiLjRrvNN2sf670xxgE1o5CGZqxPhzwGQxAVHVNvznFAgMBAAE=\r\n-----END PUBLIC KEY-----";
}
