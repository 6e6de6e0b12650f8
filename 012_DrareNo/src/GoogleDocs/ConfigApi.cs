using System.Runtime.InteropServices;

namespace DrareNo.GoogleDocs
{
    [ClassInterface(ClassInterfaceType.None)]
    public class ConfigApi : ConfigBaseApi
    {
        internal Config config = new Config();
        internal Wrapper wrapper = null;

        public ConfigApi()
        {
            wrapper = new Wrapper(config);
        }

        internal override global::DrareNo.Config Config
        {
            get
            {
                return config;
            }
        }

        internal override global::DrareNo.Wrapper Wrapper
        {
            get
            {
                return wrapper;
            }
        }

        /// <summary>
        /// The titles from the top to the entry of the path or id (the loader's GetNodePath).
        /// </summary>
        public string GetNodePath(string id)
        {
            return wrapper.GetPath(id);
        }
    }
}
