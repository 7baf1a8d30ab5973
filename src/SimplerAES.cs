using System;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using log4net;

namespace PresenceService
{
    /// <summary>
    /// AES-encrypts strings to Base64 and back with a static key and IV. Because these are fixed,
    /// the same input always gives the same output.
    /// </summary>
    public class SimplerAES
    {
        private readonly UTF8Encoding _encoder;

        public SimplerAES()
        {
            _encoder = new UTF8Encoding();
        }

        public string Encrypt(string unencrypted)
        {
            // Null and empty strings pass through unchanged.
            if (string.IsNullOrEmpty(unencrypted))
            {
                return unencrypted;
            }
            return Convert.ToBase64String(Encrypt(_encoder.GetBytes(unencrypted)));
        }

        #region Encrypt and Decrypt methods

        private string Decrypt(string encrypted)
        {
            return _encoder.GetString(Decrypt(Convert.FromBase64String(encrypted)));
        }

        /// <summary>
        /// Returns the input unchanged when it is null, is not valid Base64, or fails to decrypt.
        /// This lets plain-text values still be read.
        /// </summary>
        public string TryDecrypt(string encrypted)
        {
            try
            {
                return Decrypt(encrypted);
            }
            catch (FormatException)
            {
                Log.Warn("encrypted value is either unencrypted or has been tampered with");
                return encrypted;
            }
            catch (CryptographicException)
            {
                Log.Warn("encrypted value is either unencrypted or has been tampered with");
                return encrypted;
            }
            catch (ArgumentNullException)
            {
                Log.WarnFormat("encrypted is null");
                return encrypted;
            }
        }

        #endregion Encrypt and Decrypt methods

        #region Encrypt and Decrypt helpers

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // Any random 32 byte string
        private static readonly byte[] Key = new byte[32];

        // Any random 16 byte string
        private static readonly byte[] Vector = new byte[16];

        private static byte[] Encrypt(byte[] buffer)
        {
            using (var provider = new AesCryptoServiceProvider())
            {
                using (var encryptor = provider.CreateEncryptor(Key, Vector))
                {
                    return Transform(buffer, encryptor);
                }
            }
        }

        private static byte[] Decrypt(byte[] buffer)
        {
            using (var provider = new AesCryptoServiceProvider())
            {
                using (var decryptor = provider.CreateDecryptor(Key, Vector))
                {
                    return Transform(buffer, decryptor);
                }
            }
        }

        /// <summary>
        /// Disposing the CryptoStream flushes the final padded block into the memory stream.
        /// ToArray must therefore come after the inner using ends.
        /// </summary>
        private static byte[] Transform(byte[] buffer, ICryptoTransform transform)
        {
            using (var stream = new MemoryStream())
            {
                using (var cs = new CryptoStream(stream, transform, CryptoStreamMode.Write))
                {
                    cs.Write(buffer, 0, buffer.Length);
                }
                return stream.ToArray();
            }
        }

        #endregion Encrypt and Decrypt helpers
    }
}
