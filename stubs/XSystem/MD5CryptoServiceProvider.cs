// Stand-in for the XSystem package (not served here): its MD5CryptoServiceProvider, handing on to System.Security.Cryptography.MD5.
// Declaring XSystem.Security.Cryptography also makes the bare namespace XSystem exist, which some files import.
namespace XSystem.Security.Cryptography;

public class MD5CryptoServiceProvider
{
    public byte[] ComputeHash(byte[] buffer)
    {
        return System.Security.Cryptography.MD5.HashData(buffer);
    }
}
