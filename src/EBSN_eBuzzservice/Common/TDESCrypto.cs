/*
 * Decrypts Base64 text that was encrypted with TripleDES and returns it as UTF-8 text.
 */
#region Using Directives

using System;
using System.Security.Cryptography;
using System.Text;

#endregion

namespace eBuzz.Common
{
    public class TDESCrypto
    {
        #region Public Methods

        // Base64 text under TripleDES (ECB, PKCS7) with the key string's ASCII bytes as the key.
        public string Decrypt(string strCipherText, string strKey)
        {
            byte[] arrCipher = Convert.FromBase64String(strCipherText);
            using (TripleDES oTripleDES = TripleDES.Create())
            {
                oTripleDES.Mode = CipherMode.ECB;
                oTripleDES.Padding = PaddingMode.PKCS7;
                // The key string must give 16 or 24 ASCII bytes, or setting Key throws
                // CryptographicException; ECB mode needs no IV.
                oTripleDES.Key = Encoding.ASCII.GetBytes(strKey);
                using (ICryptoTransform oDecryptor = oTripleDES.CreateDecryptor())
                {
                    // A wrong key usually fails the PKCS7 padding check and throws
                    // CryptographicException.
                    return Encoding.UTF8.GetString(oDecryptor.TransformFinalBlock(arrCipher, 0, arrCipher.Length));
                }
            }
        }

        #endregion
    }
}
