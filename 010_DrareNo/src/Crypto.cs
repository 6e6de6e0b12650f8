using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace DrareNo
{
    #region Crypto

    /// <summary>
    /// Static helpers that turn strings into Base64 text and back. Decrypt only recovers the text
    /// when it gets the same seed and the same userBased choice as Encrypt, since the key and IV
    /// come from the seed alone.
    /// </summary>
    public class Crypto
    {
        #region Public methods
        /// <summary>
        /// The input is hashed as UTF-16, so the same text hashed as UTF-8 elsewhere will not
        /// match. The 16-byte digest always encodes to 24 Base64 characters.
        /// </summary>
        public static string Hash(string input)
        {
            HashAlgorithm md5 = new MD5CryptoServiceProvider();
            byte[] bytesHash = md5.ComputeHash(System.Text.Encoding.Unicode.GetBytes(input));
            return Convert.ToBase64String(bytesHash);
        }

        /// <summary>
        /// Any exception from Tools.GetSeed, or an empty result, silently selects the fixed
        /// fallback below. Callers cannot tell which seed was used.
        /// </summary>
        private static string GetSeed()
        {
            try
            {
	        string seedSource = Tools.GetSeed();
	
		if(!string.IsNullOrEmpty(seedSource))
            	{
                    return Hash(seedSource);
            	}
            }
            catch (Exception e)
            {
                Logger.TraceException(e);
            }

            // Changing this fallback makes everything encrypted under it undecryptable.
            byte[] defaultSeed = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            return Encoding.ASCII.GetString(defaultSeed, 0, defaultSeed.Length);
        }

        /// <summary>
        /// Encrypt the given string using the default seed.
        /// </summary>
        /// <param name="input">The string to encrypt.</param>
        /// <returns>The encrypted string as a <c>Base64-encoded</c> string.</returns>
        public static string Encrypt(string input)
        {
            // The seed is fetched on every call. If Tools.GetSeed changes between Encrypt and
            // Decrypt, earlier output no longer decrypts.
            return Encrypt(input, GetSeed());
        }

        /// <summary>
        /// Encrypt the given string using the specified seed.
        /// </summary>
        /// <param name="input">The string to encrypt.</param>
        /// <param name="seed">The seed that will be used for encryption.</param>
        /// <returns>The encrypted string as a <c>Base64-encoded</c> string.</returns>
        public static string Encrypt(string input, string seed)
        {
            return Encrypt(input, false, seed);
        }

        /// <param name="input">The string to encrypt.</param>
        /// <param name="userBased">When <c>true</c> the encryption key for encryption is tied to the current user. Otherwise uses a static key.</param>
        /// <returns>The encrypted string as a <c>Base64-encoded</c> string.</returns>
        public static string Encrypt(string input, bool userBased)
        {
            return Encrypt(input, userBased, GetSeed());
        }

        /// <param name="input">The string to encrypt.</param>
        /// <param name="userBased">When <c>true</c> the encryption key for encryption is tied to the current user. Otherwise uses the given seed.</param>
        /// <param name="seed">The seed that will be used for non user-bound encryption.</param>
        /// <returns>The encrypted string as a <c>Base64-encoded</c> string.</returns>
        public static string Encrypt(string input, bool userBased, string seed)
        {
            // Failures are only traced and turn into "". A successful encryption is never empty,
            // because padding yields at least one block (16 bytes, 24 characters).
            try
            {
                if (userBased)
                {
#pragma warning disable 618
                    // Only the same Windows user can unprotect this. The text is UTF-16 here but
                    // UTF-8 in the seeded branch, so Decrypt must take the same branch.
                    byte[] enc = ProtectedData.Protect(System.Text.Encoding.Unicode.GetBytes(input), new byte[0], DataProtectionScope.CurrentUser);
#pragma warning restore 618
                    return Convert.ToBase64String(enc);
                }

                return Convert.ToBase64String(Encrypt(Encoding.UTF8.GetBytes(input), seed));
            }
            catch (Exception e)
            {
                Logger.TraceException(e);
            }

            return "";
        }

        /// <summary>
        /// Key and IV are read in sequence from one derivation stream. The key takes KeySize/8
        /// bytes (32 at the default 256 bits), then the IV takes the next BlockSize/8 (16).
        /// Swapping the two calls or changing the salt changes every output.
        /// </summary>
        private static byte[] Encrypt(byte[] input, string seed)
        {
            byte[] salt = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

            PasswordDeriveBytes derivateKeys = new PasswordDeriveBytes(seed, salt);

            MemoryStream memoryStream = new MemoryStream();
            RijndaelManaged AES = new RijndaelManaged();

            AES.Key = derivateKeys.GetBytes(AES.KeySize / 8);
            AES.IV = derivateKeys.GetBytes(AES.BlockSize / 8);

            CryptoStream cryptoStream = new CryptoStream(memoryStream, AES.CreateEncryptor(), CryptoStreamMode.Write);

            cryptoStream.Write(input, 0, input.Length);
            // Close writes the final padded block into memoryStream. ToArray still works on the
            // closed MemoryStream.
            cryptoStream.Close();

            return memoryStream.ToArray();
        }

        /// <summary>
        /// Decrypt the given string using the default seed.
        /// </summary>
        /// <param name="input">The encrypted string to decrypt.</param>
        /// <returns>The decrypted string.</returns>
        public static string Decrypt(string input)
        {
            return Decrypt(input, GetSeed());
        }

        /// <summary>
        /// Decrypt the given string using the specified seed.
        /// </summary>
        /// <param name="input">The encrypted string to decrypt.</param>
        /// <param name="seed">The seed that will be used.</param>
        /// <returns>The decrypted string.</returns>
        public static string Decrypt(string input, string seed)
        {
            return Decrypt(input, false, seed);
        }

        /// <summary>
        /// Decrypt the given string using a static key.
        /// </summary>
        /// <param name="input">The encrypted string to decrypt.</param>
        /// <param name="userBased">If <c>true</c> based on current user.</param>
        /// <returns>The decrypted string.</returns>
        public static string Decrypt(string input, bool userBased)
        {
            return Decrypt(input, userBased, GetSeed());
        }

        /// <param name="input">The encrypted string to decrypt.</param>
        /// <param name="userBased">When <c>true</c> the encryption key for encryption is tied to the current user. Otherwise uses a static key.</param>
        /// <param name="seed">The seed that will be used for non user-bound encryption.</param>
        /// <returns>The decrypted string.</returns>
        public static string Decrypt(string input, bool userBased, string seed)
        {
            // Bad Base64, a wrong user or a wrong seed all end in "", which is also what a
            // genuinely empty plaintext returns.
            try
            {
                if (userBased)
                {
#pragma warning disable 618
                    byte[] clear = ProtectedData.Unprotect(Convert.FromBase64String(input), new byte[0], DataProtectionScope.CurrentUser);
#pragma warning restore 618
                    return System.Text.Encoding.Unicode.GetString(clear);
                }

                // With a wrong seed, the failure usually surfaces as a CryptographicException at
                // Close, during the padding check.
                return Encoding.UTF8.GetString(Decrypt(Convert.FromBase64String(input), seed));
            }
            catch (Exception e)
            {
                Logger.TraceException(e);
            }

            return "";
        }

        private static byte[] Decrypt(byte[] input, string seed)
        {
            byte[] salt = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            PasswordDeriveBytes derivateKeys = new PasswordDeriveBytes(seed, salt);

            MemoryStream memoryStream = new MemoryStream();
            RijndaelManaged AES = new RijndaelManaged();

            // Must mirror the order and sizes used in Encrypt, or decryption fails.
            AES.Key = derivateKeys.GetBytes(AES.KeySize / 8);
            AES.IV = derivateKeys.GetBytes(AES.BlockSize / 8);

            CryptoStream cryptoStream = new CryptoStream(memoryStream, AES.CreateDecryptor(), CryptoStreamMode.Write);

            cryptoStream.Write(input, 0, input.Length);
            cryptoStream.Close();

            return memoryStream.ToArray();
        }
        #endregion
    }

    #endregion
}
