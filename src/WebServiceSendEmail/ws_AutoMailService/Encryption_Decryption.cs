/*
 * Encodes text as UTF-8 bytes in Base64 and decodes it back again; Decrypt throws FormatException
 * on input that isn't valid Base64.
 */
using System;
using System.Text;

/// <summary>
/// Summary description for Encryption_Decryption
/// </summary>
    public static class Encryption_Decryption
    {
        public static string Encrypt(string encryptText)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(encryptText);

            return Convert.ToBase64String(bytes);
        }

        public static string Decrypt(string decryptText)
        {
            byte[] data = Convert.FromBase64String(decryptText);

            return Encoding.UTF8.GetString(data);
        }
    }
