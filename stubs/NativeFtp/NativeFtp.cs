// Stand-in for the native FTP uploader library that 009_IRIS/src/FTPUpload.cs wraps (a C++ class,
// UnManaged::FTPUpload, that is not to be had). It holds only what FTPUpload.cs calls: the
// allocation of the 0xB8-byte object, its constructor and destructor, DisConnect and delete.
using System;
using System.Runtime.InteropServices;

namespace UnManaged
{
    /// <summary>
    /// The native uploader object; the stand-in keeps whether it is connected.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 0xB8)]
    public struct FTPUpload
    {
        public bool Connected;
    }
}

/// <summary>
/// The native functions of the library, under the names FTPUpload.cs calls them by.
/// </summary>
internal static unsafe class Module1
{
    // operator new
    internal static void* @new(uint size)
    {
        return (void*)Marshal.AllocHGlobal((int)size);
    }

    // FTPUpload::FTPUpload: a new uploader is not connected
    internal static UnManaged.FTPUpload* abl(UnManaged.FTPUpload* ftpUpload)
    {
        *ftpUpload = new UnManaged.FTPUpload();
        return ftpUpload;
    }

    // FTPUpload::~FTPUpload: closes the connection if it is still open
    internal static void xp(UnManaged.FTPUpload* ftpUpload)
    {
        abn(ftpUpload);
    }

    // FTPUpload::DisConnect
    internal static void abn(void* ftpUpload)
    {
        ((UnManaged.FTPUpload*)ftpUpload)->Connected = false;
    }

    // operator delete
    internal static void delete(void* block, uint size)
    {
        Marshal.FreeHGlobal((IntPtr)block);
    }
}
