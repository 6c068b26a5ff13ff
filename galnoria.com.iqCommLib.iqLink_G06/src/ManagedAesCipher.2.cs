/*
 * Adapts the synchronous MessageEncryption to IAesCbcCipher by doing the work inline and wrapping
 * the result in an already completed task.
 */
using System.Threading.Tasks;

namespace galnoria.com.iqCommLib.iqLink_G06;

/// <summary>
/// A thin wrapper over the synchronous MessageEncryption.
/// </summary>
public sealed class ManagedAesCipher : IAesCbcCipher
{
    private MessageEncryption _encryption;
    public ManagedAesCipher(MessageEncryption encryption)
    {
        _encryption = encryption;
    }
    public Task<byte[]> EncryptAsync(byte[] iv, byte[] plaintext)
    {
        // Encrypt returns the IV it was given, so only the ciphertext is kept.
        var (_, ct) = _encryption.Encrypt(plaintext, iv);
        return Task.FromResult(ct);
    }

    public Task<byte[]> DecryptAsync(byte[] iv, byte[] ciphertext)
        => Task.FromResult(_encryption.Decrypt(iv, ciphertext));
}
