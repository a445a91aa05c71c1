/*
 * Uses the same AES-CBC/PKCS7 scheme as AesHelper but with its own fixed key and IV, so data from
 * one helper will not decrypt with the other. The string methods run through streams.
 * Encrypt(string) writes through a StreamWriter into a CryptoStream over a MemoryStream. Decrypt
 * reads back through a CryptoStream and a StreamReader. The byte-array overloads call
 * TransformFinalBlock directly, as AesHelper does.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ValraLor.ServerCommon
{
    /// <summary>
    /// 另一组密钥的 AES 工具类，字符串以流方式加解密。
    /// </summary>
    public static class AesHelper1
    {
        static readonly byte[] key = UTF8Encoding.UTF8.GetBytes("AES1_KEY_16BYTES");
        static readonly byte[] iv = UTF8Encoding.UTF8.GetBytes("AES1_IV__16BYTES");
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

            using var ms = new MemoryStream(data);
            using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
            // StreamReader decodes as UTF-8 by default and honours a byte-order mark. Unlike
            // AesHelper's strict encoding, it turns invalid bytes into replacement characters
            // rather than throwing.
            using var sr = new StreamReader(cs);
            var str = sr.ReadToEnd();
            // The text is re-encoded to test for a trailing NUL character. Because '\0' encodes as
            // a single 0 byte, cutting the last byte removes exactly that one character.
            var strBytes = Encoding.UTF8.GetBytes(str);
            if (strBytes.Last() == 0)
            {
                var aesBytes = new byte[strBytes.Length - 1];
                Array.Copy(strBytes, aesBytes, aesBytes.Length);
                return Encoding.UTF8.GetString(aesBytes);
            }
            else
            {
                return str;
            }
        }
        /// <summary>
        /// 使用 AES-128-CBC 加密字符串，并返回加密后的字节数组。
        /// </summary>
        /// <param name="data">要加密的字符串。</param>
        /// <returns>加密后的数据。</returns>
        public static byte[] Encrypt(string data)
        {
            // StreamWriter over a stream defaults to UTF-8 without a byte-order mark, so the
            // ciphertext holds just the string's bytes plus padding.
            using var encryptor = aes.Value.CreateEncryptor();
            using var ms = new MemoryStream();

            using var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);
            // The writer is disposed in its own block so that it flushes and closes the
            // CryptoStream, which writes the final padded block. Reading ms before this would miss
            // that block, and ToArray still works on the closed MemoryStream.
            using (var sw = new StreamWriter(cs))
            {
                sw.Write(data);
            }
            return ms.ToArray();
        }
        /// <summary>
        /// 使用 AES-128-CBC 加密字节数组。
        /// </summary>
        /// <param name="data">要加密的数据。</param>
        /// <returns>加密后的数据。</returns>
        public static byte[] Encrypt(byte[] data)
        {
            using var encryptor = aes.Value.CreateEncryptor();
            // Byte input skips the stream path and gives the same ciphertext layout as
            // AesHelper.Encrypt(byte[]) under this helper's key.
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

            // No trailing-zero handling here; the caller receives every decrypted byte.
            return decryptor.TransformFinalBlock(data, 0, data.Length);
        }
    }
}
