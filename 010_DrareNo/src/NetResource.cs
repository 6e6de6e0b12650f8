using System.Runtime.InteropServices;

namespace DrareNo
{
    /// <summary>
    /// The Win32 NETRESOURCE structure passed to WNetAddConnection2.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class NetResource
    {
        public ResourceScope Scope;
        public ResourceType ResourceType;
        public ResourceDisplaytype DisplayType;
        public int Usage;
        public string LocalName;
        public string RemoteName;
        public string Comment;
        public string Provider;
    }

    public enum ResourceScope
    {
        GlobalNetwork = 2
    }

    public enum ResourceType
    {
        Disk = 1
    }

    public enum ResourceDisplaytype
    {
        Share = 3
    }
}
