/*
 * Adapts the synchronous MessageEncryption to IAesCbcCipher: each call finishes on the calling
 * thread and returns an already completed task.
 */
namespace galnoria.com.iqCommLib.iqLink_G06;

/// <summary>AES-256-CBC built on the existing synchronous <see cref="MessageEncryption"/>.</summary>
public sealed class ManagedAesCipher : IAesCbcCipher
{
    private readonly MessageEncryption _encryption;

    public ManagedAesCipher(MessageEncryption encryption) => _encryption = encryption;

    /// <summary>
    /// Only the ciphertext is passed on, since the caller already holds the IV.
    /// </summary>
    public Task<byte[]> EncryptAsync(byte[] iv, byte[] plaintext)
        => Task.FromResult(_encryption.Encrypt(plaintext, iv).ciphertext);

    public Task<byte[]> DecryptAsync(byte[] iv, byte[] ciphertext)
        => Task.FromResult(_encryption.Decrypt(iv, ciphertext));
}
