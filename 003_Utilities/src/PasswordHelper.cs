/*
 * Maps a password to a lowercase hex string by DES-encrypting its UTF-8 bytes with a fixed key
 * whose bytes also serve as the IV, so equal passwords always give equal strings.
 */
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;

namespace Utilities
{
    public static class PasswordHelper
    {
        public static string Transform(string password)
        {
            byte[] pwdData = Encoding.UTF8.GetBytes(password);
            string strKey = "PWD_KEY_";
            byte[] byteKey = Encoding.UTF8.GetBytes(strKey);
            byte[] iv = byteKey;
            DESCryptoServiceProvider dESCryptoServiceProvider = new DESCryptoServiceProvider();
            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, dESCryptoServiceProvider.CreateEncryptor(byteKey, iv), CryptoStreamMode.Write);
            cryptoStream.Write(pwdData, 0, pwdData.Length);
            cryptoStream.FlushFinalBlock();
            string result = "";
            byte[] bb = memoryStream.ToArray();
            // Format "x" adds no padding: byte 0x0A adds "a" and 0xFF adds "ff", so the string
            // length depends on the byte values.
            for (int i = 0; i < bb.Length; i++)
            {
                result += bb[i].ToString("x");
            }
            return result;
        }
    }
}
