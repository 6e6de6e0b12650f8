using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace DrareNo.SkyDrive
{
    /// <summary>
    /// Driver / module configuration
    /// </summary>
    partial class Config
    {

    }
}
