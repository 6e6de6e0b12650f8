namespace IRIS
{
    /// <summary>
    /// Shared helpers of the IRIS library.
    /// </summary>
    public class Common
    {
        /// <summary>
        /// Encrypts the passwords that the ECM settings store, with the caller's key. DrareNo.Crypto
        /// does this work; an empty or undecipherable value decrypts to "".
        /// </summary>
        public static class Encryption
        {
            public static string EncryptString(string plain, string key)
            {
                return DrareNo.Crypto.Encrypt(plain, key);
            }

            public static string DecryptString(string cipher, string key)
            {
                return DrareNo.Crypto.Decrypt(cipher, key);
            }
        }
    }
}
