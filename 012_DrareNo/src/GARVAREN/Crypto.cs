using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace GARVAREN
{
	// ReSharper disable once InconsistentNaming
	class Crypto
	{
		// Calculate a MD5 hash of the input
		public static string Hash(string input)
		{
            HashAlgorithm algorithm = new MD5CryptoServiceProvider();
			// The hash is taken over UTF-16 bytes, so the same text hashed as UTF-8 gives a
			// different result. The 16-byte digest always becomes a 24-character Base64 string.
			byte[] bytes = algorithm.ComputeHash(Encoding.Unicode.GetBytes(input));
			return Convert.ToBase64String(bytes);
		}

		// Return a secret seed, unique to the current installation
		// If none found create it
		private static string GetSeed()
		{
		    try
			{
				RegistryKey key = Registry.LocalMachine;

				// Check if the key already exists, if not no installation available
				key = key.OpenSubKey(@"Software\BRAROZO\DrareNo");
			    // A missing key gives null here and falls through to the fixed seed, as does any
			    // registry exception. A found value is used only through its hash.
			    string systemId = key?.GetValue("Seed", "") as string;
			    if (!string.IsNullOrEmpty(systemId))
				    return (Hash(systemId));
			}
		    catch (Exception)
			{
				// Ignore
			}
			// Could no get the identifier most likely because this is not an DrareNo machine
			// Just use a fixed value. 
			byte[] DEFAULT_SEED = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
			return Encoding.ASCII.GetString(DEFAULT_SEED);
		}

		// Public function to encrypt, depending on the flag use the seeded or the user based approach
		public static string Encrypt(string input)
		{
			return Encrypt(input, GetSeed());
		}
 
		// Encrypt a string using the supplied key
		public static string Encrypt(string input, string seed)
		{
			return Encrypt(input, false, seed);
		}

		// Public function to encrypt, depending on the flag use the seeded or the user based approach
		public static string Encrypt(string input, bool userBased)
		{
			return Encrypt(input, userBased, GetSeed());
		}

		// Encrypt a string using user based security or using a fixed passphrase (users can read it from the executable file!)
		public static string Encrypt(string input, bool userBased, string seed)
		{
		    try
		    {
			    if (userBased)
				{
					byte[] encryptedBytes2 = Encoding.Unicode.GetBytes(input);
					// This path uses UTF-16 and the current Windows user, while the seeded path
					// uses UTF-8. Decrypt must be called with the same flag and user, or it
					// returns "".
					byte[] result2 = ProtectedData.Protect(encryptedBytes2, new byte[0], DataProtectionScope.CurrentUser); // DataProtectionScope.LocalMachine can also be used
					return Convert.ToBase64String(result2);
			    }
			    byte[] inputBytes = Encoding.UTF8.GetBytes(input);
			    byte[] encryptedBytes = Encrypt(inputBytes, seed);
			    return Convert.ToBase64String(encryptedBytes);
		    }
		    catch (Exception)
		    {
			    // Ignore
		    }
		    // Every failure comes back as "", the same result as encrypting nothing.
		    return ("");
		}

		// Encrypt a byte array into a byte array using the specified key
		private static byte[] Encrypt(byte[] input, string seed)
		{
			PasswordDeriveBytes pdb = new PasswordDeriveBytes(seed, new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00});

			MemoryStream ms = new MemoryStream();
			// ReSharper disable once UseObjectOrCollectionInitializer
			Rijndael symmetricalKey = new RijndaelManaged();
			{
				// Key and IV are read in turn from one derived byte stream. Swapping these two
				// lines, or changing the default 256-bit key or 128-bit block size, changes both
				// values, and earlier data no longer decrypts.
				symmetricalKey.Key = pdb.GetBytes(symmetricalKey.KeySize / 8);
				symmetricalKey.IV = pdb.GetBytes(symmetricalKey.BlockSize / 8);
			}
			CryptoStream cs = new CryptoStream(ms, symmetricalKey.CreateEncryptor(), CryptoStreamMode.Write);
			cs.Write(input, 0, input.Length);
			// Close writes the final padded block. ToArray before Close would drop it.
			cs.Close();

			return ms.ToArray();
		}
 
		// Decrypt a string using the supplied key
		public static string Decrypt(string input)
		{
			return Decrypt(input, GetSeed());
		}
 
		// Decrypt a string using the supplied key
		public static string Decrypt(string input, string seed)
		{
			return Decrypt(input, false, seed);
		}
 
		// Public function to decrypt, depending on the flag use the seeded or the user based approach
		public static string Decrypt(string input, bool userBased)
		{
			return Decrypt(input, userBased, GetSeed());
		}

		// Decrypt a string using user based security or using a fixed passphrase (users can read it from the executable file!)
		public static string Decrypt(string input, bool userBased, string seed)
		{
		    try 
		    {
			    if (userBased)
			    {
					byte[] encryptedBytes2 = Convert.FromBase64String(input);
					byte[] result2 = ProtectedData.Unprotect(encryptedBytes2, new byte[0], DataProtectionScope.CurrentUser); // DataProtectionScope.LocalMachine can also be used
					return Encoding.Unicode.GetString(result2);
				}
			    byte[] inputBytes = Convert.FromBase64String(input);
			    byte[] plainBytes = Decrypt(inputBytes, seed);
			    return Encoding.UTF8.GetString(plainBytes);
		    }
		    catch (Exception)
		    {
				// Ignore
		    }
		    return ("");
		}

		// Decrypt a byte array into a byte array using the specified key
		private static byte[] Decrypt(byte[] input, string seed)
		{
			PasswordDeriveBytes pdb = new PasswordDeriveBytes(seed, new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00});

			// Generate symmetrical key
			MemoryStream ms = new MemoryStream();
			// ReSharper disable once UseObjectOrCollectionInitializer
			Rijndael symmetricalKey = new RijndaelManaged();
			{
				// This must mirror the encryption derivation exactly: same salt, order and sizes.
				symmetricalKey.Key = pdb.GetBytes(symmetricalKey.KeySize/8);
				symmetricalKey.IV = pdb.GetBytes(symmetricalKey.BlockSize/8);
			}

			CryptoStream cs = new CryptoStream(ms, symmetricalKey.CreateDecryptor(), CryptoStreamMode.Write);
			cs.Write(input, 0, input.Length);
			// Padding is checked when the stream closes. A wrong seed usually throws here and
			// reaches the caller as "".
			cs.Close();

			return ms.ToArray();
		}
	}
}
