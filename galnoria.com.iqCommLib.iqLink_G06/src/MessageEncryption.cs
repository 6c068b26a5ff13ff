/*
 * Performs AES-256-CBC with PKCS7 padding under one fixed 32-byte key, either drawing a fresh
 * random IV or using one the caller supplies; each operation creates and disposes its own Aes
 * instance through CreateAes.
 */
using System.Security.Cryptography;

namespace galnoria.com.iqCommLib.iqLink_G06;

public sealed class MessageEncryption
{
    private readonly byte[] _key;

    public MessageEncryption(byte[] key)
    {
        if (key.Length != 32)
        {
            throw new ArgumentException("AES-256 requires a 32-byte key.", nameof(key));
        }
        _key = key;
    }

    public (byte[] iv, byte[] ciphertext) Encrypt(byte[] plaintext)
    {
        using var aes = CreateAes();
        // The random IV is returned with the ciphertext because decryption needs it.
        aes.GenerateIV();
        var ciphertext = EncryptWithAes(aes, plaintext);
        return (aes.IV, ciphertext);
    }

    /// <summary>Encrypts with a preset IV; needed by the async transport, which generates the IV itself.</summary>
    public (byte[] iv, byte[] ciphertext) Encrypt(byte[] plaintext, byte[] iv)
    {
        using var aes = CreateAes();
        aes.IV = iv;
        var ciphertext = EncryptWithAes(aes, plaintext);
        return (iv, ciphertext);
    }

    private static byte[] EncryptWithAes(Aes aes, byte[] plaintext)
    {
        using var ms = new MemoryStream();
        // Closing the CryptoStream before ms.ToArray writes the final padded block; a 2-byte
        // plaintext becomes 16 bytes, and a 16-byte one becomes 32.
        using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
        {
            cs.Write(plaintext);
        }

        return ms.ToArray();
    }

    public byte[] Decrypt(byte[] iv, byte[] ciphertext)
    {
        using var aes = CreateAes();
        aes.IV = iv;

        using var ms = new MemoryStream(ciphertext);
        using var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read);
        using var output = new MemoryStream();
        // Padding is checked at the last block, so a wrong key or IV can surface here as a
        // CryptographicException.
        cs.CopyTo(output);

        return output.ToArray();
    }

    private Aes CreateAes()
    {
        var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = _key;

        return aes;
    }
}
