using System;
using System.IO;

namespace ECMConnectors
{
    /// <summary>
    /// A new folder under the system's temporary folder, deleted with its content once the object
    /// is collected, unless AutoDelete is cleared.
    /// </summary>
    public class TMPFolder
    {
        public String Path { get; }
        public Boolean AutoDelete { get; set; }

        public TMPFolder(Boolean autoDelete, String name)
        {
            AutoDelete = autoDelete;
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), name, Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path);
        }

        ~TMPFolder()
        {
            try
            {
                if (AutoDelete)
                {
                    Directory.Delete(Path, true);
                }
            }
            catch (IOException)
            {
                // A file still open stays until the system cleans the temporary folder.
            }
        }
    }
}
