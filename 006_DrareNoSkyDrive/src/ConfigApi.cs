/*
 * Gives the configuration side a COM class without an automatic class interface, holding one
 * Config and one Wrapper bound to that same Config, which the base class reaches through the two
 * overridden properties.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DrareNo.SkyDrive
{
    [ClassInterface(ClassInterfaceType.None)]
    public class ConfigApi : ConfigBaseApi
    {
        internal Config config = new Config();
        internal Wrapper wrapper = null;
        public ConfigApi()
        {
            // The wrapper is built after the field initializer has created config, so it sees this
            // instance's config.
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
    }
}
