using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;

namespace DrareNo.Base
{
	/// <summary>
	/// Safenet License Management
	/// </summary>
	[SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands")]
	public sealed class Safenet
	{
		static private volatile Safenet instance = null;

		private string licensePath;
		public string LicensePath { private get { return licensePath; } set { licensePath = value; } }
        /// <summary>
        /// Both flags are constant false; CheckFeature and GetLockingCode also return fixed values,
        /// while both activation methods always report success.
        /// </summary>
        public bool IsEnabled { get { return false; } }
        public bool CanActivate { get { return false; } }
        public static Safenet Instance 
        { 
			get 
			{
				// Created on first read; later reads return the same object.
				if( instance == null)
					instance = new Safenet(); 

				return instance; 
			} 
		}

		public string GetLockingCode(uint requiredSelector)
		{
            return null;
		}
		
		public bool CheckFeature(string id, string version)
		{
            return false;
		}
		
		public bool ManualActivate(string licenseText)
		{	
			return true;
		}

        public bool AutoActivate(string activationCode)
        {
            return true;
        }
		
		//  _  _ _____ _____ ___ _    
		// | \| |_   _|_   _|_ _| |   
		// | .` | | |   | |  | || |__ 
		// |_|\_| |_|   |_| |___|____|

        [DllImport("Proxy.dll", EntryPoint = "fnGetProxy", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern int fnGetProxy(string parameters, IntPtr result);

        static byte[] eob = new byte[] { 0, 0 };

        private bool GetProxy(string url, out string host, out int port)
        {
            host = null;
            port = 0;

            int is_success = 0;
            IntPtr unmanagedPointer = IntPtr.Zero;

            is_success = Encoding.Unicode.GetByteCount(url);
            // Room for the UTF-16 text plus a terminator. An 8-character url is 16 bytes of text
            // with zeros at offsets 16 and 17, in 20 bytes allocated.
            unmanagedPointer = Marshal.AllocHGlobal(is_success + 4);
            Marshal.Copy(Encoding.Unicode.GetBytes(url), 0, unmanagedPointer, is_success);
            Marshal.Copy(eob, 0, unmanagedPointer + is_success, 2);

            IntPtr res = Marshal.AllocHGlobal(1024);
            // The return value is read as the byte count written into the 1024-byte result.
            is_success = fnGetProxy(url, res);

            byte[] result = new byte[1024];
            Marshal.Copy(res, result, 0, is_success);
            Marshal.FreeHGlobal(res);
            Marshal.FreeHGlobal(unmanagedPointer);

            if (is_success > 0)
            {
                string n = Encoding.Unicode.GetString(result, 0, is_success);
                // Text before the first colon is the host, so "proxy:8080" gives port 8080; a
                // non-numeric port leaves port at 0.
                int h = n.IndexOf(':');
                host = n.Substring(0, h);
                int.TryParse(n.Substring(h + 1), out port);
                return true;
            }

            return false;
        }
    }
}
