/*
 * Encrypts and decrypts with AES in CBC mode with PKCS7 padding, using one fixed key and IV taken
 * from the UTF-8 bytes of constant strings. All four methods share a single Aes instance that is
 * built lazily on first use. Each call creates its own encryptor or decryptor from that instance
 * and passes the whole buffer through TransformFinalBlock. The string overloads convert through a
 * strict UTF-8 encoding.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ValraLor.ServerCommon;

/// <summary>
/// 对称加密工具：AES-128-CBC + PKCS7。
/// 这一方案可逆，安全强度有限，维护请保持入参/出参格式稳定。
/// </summary>
public static class AesHelper
{
    static readonly byte[] key = Encoding.UTF8.GetBytes("AES_KEY_16_BYTES");
    static readonly byte[] iv = Encoding.UTF8.GetBytes("AES_IV__16_BYTES");
    /// <summary>
    /// No byte-order mark is written, and throwOnInvalidBytes is true, so Decrypt throws on
    /// malformed UTF-8 instead of producing replacement characters.
    /// </summary>
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);
    private static readonly Lazy<Aes> aes = new(() =>
    {
        var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = key;
        aes.IV = iv;
        return aes;
    });

    /// <summary>
    /// 使用 AES-128-CBC 解密字节数组，并返回解密后的字符串（UTF-8）。
    /// </summary>
    /// <param name="data">要解密的加密数据。</param>
    /// <returns>解密后的字符串。</returns>
    public static string Decrypt(byte[] data)
    {
        using var decryptor = aes.Value.CreateDecryptor();

        var aesBytes = decryptor.TransformFinalBlock(data, 0, data.Length);
        // Only one trailing 0 byte is dropped before decoding. For example, plaintext "ab\0\0"
        // decodes to "ab\0".
        if (aesBytes.Length > 0 && aesBytes[^1] == 0) aesBytes = aesBytes[..^1];
        return StrictUtf8.GetString(aesBytes);
    }
    /// <summary>
    /// 使用 AES-128-CBC 加密字符串，并返回加密后的字节数组。
    /// </summary>
    /// <param name="data">要加密的字符串。</param>
    /// <returns>加密后的数据。</returns>
    public static byte[] Encrypt(string data)
    {
        return Encrypt(StrictUtf8.GetBytes(data));
    }
    /// <summary>
    /// 使用 AES-128-CBC 加密字节数组。
    /// </summary>
    /// <param name="data">要加密的数据。</param>
    /// <returns>加密后的数据。</returns>
    public static byte[] Encrypt(byte[] data)
    {
        using var encryptor = aes.Value.CreateEncryptor();
        return encryptor.TransformFinalBlock(data, 0, data.Length);
    }
    /// <summary>
    /// 使用 AES-128-CBC 解密字节数组，并返回解密后的原始字节。
    /// </summary>
    /// <param name="data">要解密的加密数据。</param>
    /// <returns>解密后的字节。</returns>
    public static byte[] Decrypt1(byte[] data)
    {
        using var decryptor = aes.Value.CreateDecryptor();
        // Returns the padded-and-stripped plaintext as is, including any trailing zero that
        // Decrypt would remove.
        return decryptor.TransformFinalBlock(data, 0, data.Length);
    }
}
