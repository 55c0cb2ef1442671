using System;
using MeldeTia;
using System.Security.Cryptography;
using System.Text;
using System.Security.AccessControl;
using System.Security.Principal;

public class PasswordProtector
{
    public static bool BytesEqual(byte[] first, byte[] second)
    {
        if (first.Length != second.Length)
            return false;
        for (int i = 0; i < second.Length; i++)
            if (first[i] != second[i])
                return false;
        return true;
    }

    public static byte[] EncryptPassword(string password, string containerName)
    {
        if (password == null)
            return null;
        byte[] data = Encoding.UTF8.GetBytes(password);
        if (data.Length > 200)
            throw new Exception("Maximum saved password length is 200 bytes");
        RSACryptoServiceProvider provider = RsaKey.CreateProvider(containerName, 2048, true);
        if (provider == null)
            throw new Exception("RSA key container is damaged or unreadable.");
        return provider.Encrypt(data, false);
    }

    public static string DecryptPassword(byte[] encrypted, string containerName)
    {
        if (encrypted == null)
            return null;
        RSACryptoServiceProvider provider = RsaKey.CreateProvider(containerName, 2048, true);
        return Encoding.UTF8.GetString(provider.Decrypt(encrypted, false));
    }
}
