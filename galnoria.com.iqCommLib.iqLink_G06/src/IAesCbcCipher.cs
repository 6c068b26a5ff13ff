namespace galnoria.com.iqCommLib.iqLink_G06;

/// <summary>Asynchronous AES-CBC cipher with a caller-supplied IV.</summary>
public interface IAesCbcCipher
{
    /// <summary>
    /// The IV is chosen by the caller and must travel with the ciphertext.
    /// </summary>
    Task<byte[]> EncryptAsync(byte[] iv, byte[] plaintext);

    Task<byte[]> DecryptAsync(byte[] iv, byte[] ciphertext);
}
