/*
 * Converts strings to and from Base64 text of DES-encrypted bytes, using one fixed eight-byte
 * array as both key and initialization vector. DesEncrypt writes the string through a CryptoStream
 * and Base64-encodes the result, and DesDecrypt reverses those steps.
 */
#region

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

#endregion

namespace VALVINEX.Common.Configuration.Helpers
{
    public class CryptoHelper
    {
        /// <summary>
        /// DES needs an 8-byte key. The same array also serves as the IV in both methods, so
        /// encryption and decryption must share it.
        /// </summary>
        private static readonly byte[] GenKey = Encoding.ASCII.GetBytes("CHANGEME");

        public static string DesDecrypt(string cryptedString)
        {
            // Any failure, such as null input, invalid Base64 or bad padding, is swallowed and
            // reported as an empty string.
            try
            {
                var rd = new DESCryptoServiceProvider();

                // StreamReader decodes the decrypted bytes as UTF-8 by default, which matches the
                // UTF-8 output of the StreamWriter in DesEncrypt.
                var reader =
                    new StreamReader(new CryptoStream(new MemoryStream(Convert.FromBase64String(cryptedString)),
                                                      rd.CreateDecryptor(GenKey, GenKey), CryptoStreamMode.Read)).ReadToEnd();

                return reader;
            }
            catch
            {
                return String.Empty;
            }
        }

        public static string DesEncrypt(string originalString)
        {
            // Both null and empty input are rejected with ArgumentNullException.
            if (String.IsNullOrEmpty(originalString))
            {
                throw new ArgumentNullException("originalString",
                                                "The string which needs to be encrypted can not be null.");
            }

            //nstancia de clase que implementa el algoritmo DES para la codificacion
            var cryptoProvider = new DESCryptoServiceProvider();

            var roomString = new MemoryStream();
            var viewEncrypted = new CryptoStream(roomString, cryptoProvider.CreateEncryptor(GenKey, GenKey),
                                                 CryptoStreamMode.Write);
            //instancia de clase que crea el flujo de datos para escritura utilizando un stream de datos de cifrado

            var writer = new StreamWriter(viewEncrypted);
            writer.Write(originalString);
            //escritura de la cadena encriptada

            writer.Flush();
            // FlushFinalBlock writes the padded last block. Without it the output would lack its
            // final bytes and could not be decrypted.
            viewEncrypted.FlushFinalBlock();
            writer.Flush();

            // GetBuffer returns the whole internal buffer, which can be longer than the written
            // data, so only the first Length bytes are encoded.
            return Convert.ToBase64String(roomString.GetBuffer(), 0, (int)roomString.Length);
        }
    }
}
