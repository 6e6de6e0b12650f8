namespace IRIS
{
    using System;
    using System.Runtime.InteropServices;

    public class FTPUpload : IDisposable
    {
        private unsafe UnManaged.FTPUpload* _ftpUpload;

        public unsafe FTPUpload()
        {
            UnManaged.FTPUpload* objPtr1 = (UnManaged.FTPUpload*) Module1.@new(0xb8);
            // Stays null if allocation returns null.
            UnManaged.FTPUpload* objPtr2 = null;
            if (objPtr1 != null)
            {
                try
                {
                    objPtr2 = (UnManaged.FTPUpload*) ((void*) Module1.abl(objPtr1));
                }
                catch
                {
                    // If this call throws, the block is freed and the exception rethrown, so
                    // nothing leaks.
                    Module1.delete((void*) objPtr1, 0xb8);
                    throw;
                }
            }
            this._ftpUpload = objPtr2;
        }

        private unsafe void ReleaseNative()
        {
            UnManaged.FTPUpload* objPtr1 = this._ftpUpload;
            if (objPtr1 != null)
            {
                Module1.xp(objPtr1);
                // Same size as passed to @new in the constructor.
                Module1.delete((void*) objPtr1, 0xb8);
            }
            // Cleared so a repeated Dispose skips the block instead of freeing it twice.
            this._ftpUpload = (UnManaged.FTPUpload*) 0;
        }

        public unsafe void DisConnect()
        {
            Module1.abn((void*) this._ftpUpload);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.ReleaseNative();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
