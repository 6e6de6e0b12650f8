namespace DrareNo.Api.Com
{
	using System;
    using System.Runtime.InteropServices;

	/// <summary>
	/// Tools class exposing custom functions to COM clients.
	/// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("d8cc6673-8dee-4d3c-bed2-b6c309a030fe")]
	public class Tools : ITools
	{
    /// <summary>
    /// Encrypt a string.
    /// </summary>
    /// <param name="text">clear text</param>
    /// <param name="seed">key used to encrypt</param>
    /// <param name="value">encrypted text</param>
    public void Encrypt(
			[MarshalAs(UnmanagedType.LPWStr)] string text, 
			[MarshalAs(UnmanagedType.LPWStr)] string seed, 
			[MarshalAs(UnmanagedType.LPWStr)] out string value)
		{
			// Every COM client gets its strings through LPWStr marshaling, so text, seed and value
			// cross the boundary as UTF-16 strings.
			value = Crypto.Encrypt(text, seed);
		}

    /// <summary>
    /// Decrypt a string.
    /// </summary>
    /// <param name="text">encrypted text</param>
    /// <param name="seed">key used to encrypt</param>
    /// <param name="value">clear text</param>
    public void Decrypt(
			[MarshalAs(UnmanagedType.LPWStr)] string text, 
			[MarshalAs(UnmanagedType.LPWStr)] string seed, 
			[MarshalAs(UnmanagedType.LPWStr)] out string value)
		{
			// Decryption needs the same seed that Encrypt used.
			value = Crypto.Decrypt(text, seed);
		}
	}
}
