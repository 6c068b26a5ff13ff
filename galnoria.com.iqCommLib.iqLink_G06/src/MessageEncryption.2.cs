/*
 * Performs AES-256 in CBC mode with PKCS#7 padding under one 32-byte key kept for the instance's
 * lifetime. Each call builds its own Aes object through CreateAes and disposes it afterwards. One
 * Encrypt overload draws a random IV, and the other uses the caller's IV. Both return the IV with
 * the ciphertext, and Decrypt takes that IV back.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace galnoria.com.iqCommLib.iqLink_G06;

public sealed class MessageEncryption
{
    private readonly byte[] _key;

    public MessageEncryption(byte[] key)
    {
        // A 256-bit key is 32 bytes, and any other length is rejected before an Aes object is ever
        // configured.
        if (key.Length != 32)
            throw new ArgumentException("AES-256 requires a 32-byte key.", nameof(key));

        _key = key;
    }

    public (byte[] Iv, byte[] Ciphertext) Encrypt(byte[] plaintext)
    {
        using var aes = CreateAes();
        aes.GenerateIV();
        return (aes.IV, EncryptWithAes(aes, plaintext));
    }

    public (byte[] Iv, byte[] Ciphertext) Encrypt(byte[] plaintext, byte[] iv)
    {
        using var aes = CreateAes();
        aes.IV = iv;
        return (iv, EncryptWithAes(aes, plaintext));
    }

    private static byte[] EncryptWithAes(System.Security.Cryptography.Aes aes, byte[] plaintext)
    {
        using var ms = new MemoryStream();
        using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
        {
            cs.Write(plaintext);
        }

        // The inner block must close first, because disposing the CryptoStream writes the final
        // padded block. For example, 18 bytes of plaintext become 32 bytes of ciphertext.
        return ms.ToArray();
    }

    public byte[] Decrypt(byte[] iv, byte[] ciphertext)
    {
        using var aes = CreateAes();
        aes.IV = iv;

        using var ms = new MemoryStream(ciphertext);
        using var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read);
        using var output = new MemoryStream();
        // PKCS#7 padding is stripped during the read, and invalid padding surfaces as a
        // CryptographicException.
        cs.CopyTo(output);
        return output.ToArray();
    }

    private System.Security.Cryptography.Aes CreateAes()
    {
        var aes = System.Security.Cryptography.Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = _key;

        return aes;
    }
}
