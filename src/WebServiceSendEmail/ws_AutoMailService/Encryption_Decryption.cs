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

            string encryptTextConverted = Convert.ToBase64String(bytes);

            return encryptTextConverted;
        }

        public static string Decrypt(string decryptText)
        {
            byte[] data = Convert.FromBase64String(decryptText);

            string decryptTextConverted = Encoding.UTF8.GetString(data);


            return decryptTextConverted;
        }
    }
