using System.Threading.Tasks;

namespace galnoria.com.iqCommLib.iqLink_G06;

/// <summary>
/// AES-256-CBC, PKCS#7. The IV travels in the clear inside G06's protocol
/// header, so EncryptAsync takes the IV as an argument.
/// </summary>
public interface IAesCbcCipher
{
    /// <summary>
    /// The IV is supplied by the caller because it is sent in the frame header.
    /// </summary>
    Task<byte[]> EncryptAsync(byte[] iv, byte[] plaintext);
    Task<byte[]> DecryptAsync(byte[] iv, byte[] ciphertext);
}
