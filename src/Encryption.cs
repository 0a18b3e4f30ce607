/*
 * Encrypts a string to Triple DES bytes and decrypts such bytes back to a string. Both methods
 * build the cipher the same way, from one static key with ECB mode and PKCS7 padding. Bytes from
 * EncryptText therefore decrypt with DecryptText only while the key and these settings stay
 * unchanged.
 */
using System.Text;
using System.Security.Cryptography;
using System;
using System.Windows.Forms;

namespace FloatingCamera
{
    public class Encryption
    {
        /// <summary>
        /// The UTF-8 bytes of this text become the cipher key in both methods, so changing it makes
        /// any data encrypted earlier unreadable.
        /// </summary>
        private static string DES_KEY = "PLACEHOLDERKEY16";

        /// <summary>
        /// encrypt text using Triple DES with the key defined above.
        /// </summary>
        public static byte[] EncryptText(string text)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(text);
            byte[] DESKeyBytes = Encoding.UTF8.GetBytes(DES_KEY);
            TripleDESCryptoServiceProvider DES = new TripleDESCryptoServiceProvider();
            DES.Key = DESKeyBytes;
            DES.Mode = CipherMode.ECB;
            // PKCS7 pads the plaintext to a whole 8-byte block, so 5 input bytes give 8 encrypted
            // bytes and 8 input bytes give 16.
            DES.Padding = PaddingMode.PKCS7;

            ICryptoTransform DESEncrypt = DES.CreateEncryptor();

            byte[] encrypted = DESEncrypt.TransformFinalBlock(buffer, 0, buffer.Length);
            DES.Clear();

            return encrypted;
        }

        /// <summary>
        /// decrypt text using Triple DES with the key defined above.
        /// </summary>
        public static string DecryptText(byte[] encryptedText)
        {
            byte[] DESKeyBytes = Encoding.UTF8.GetBytes(DES_KEY);
            TripleDESCryptoServiceProvider DES = new TripleDESCryptoServiceProvider();
            DES.Key = DESKeyBytes;
            DES.Mode = CipherMode.ECB;
            DES.Padding = PaddingMode.PKCS7;

            ICryptoTransform DESDecrypt = DES.CreateDecryptor();

            // A wrong key or truncated input usually fails the padding check here and throws a
            // CryptographicException.
            byte[] decrypted = DESDecrypt.TransformFinalBlock(encryptedText, 0, encryptedText.Length);
            DES.Clear();

            return Encoding.UTF8.GetString(decrypted);
        }
    }
}
