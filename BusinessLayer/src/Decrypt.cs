using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BusinessLayer{
    public static class Decrypt{
        /// <summary>
        /// This is the byte array that contains the crypto key getter.
        /// </summary>
        static readonly byte[] GenKey = Encoding.ASCII.GetBytes("CHANGEME");

        /// <summary>
        /// This method decrypts the string provided and returns decrypted string.
        /// </summary>
        /// <param name="cryptedString"></param>
        /// <returns></returns>
        public static string DESDecrypt(string cryptedString){

            try{
                DESCryptoServiceProvider ServiceProvider = new DESCryptoServiceProvider();
                var memoryStream = new MemoryStream(Convert.FromBase64String(cryptedString));
                var reader = new StreamReader(
                    new CryptoStream(memoryStream, ServiceProvider.CreateDecryptor(GenKey, GenKey), CryptoStreamMode.Read));
                return reader.ReadToEnd();
            }
            catch (Exception){
               
               return string.Empty;
            }
        }
    }
}
