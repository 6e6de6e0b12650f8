using DrareNo.Base;
using System.Runtime.InteropServices;

// The tests start behind the licence check, at the connections of the internal Config.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Backend.Tests")]

namespace DrareNo.TorroVan
{
  [ClassInterface(ClassInterfaceType.None)]
  public class ConfigApi : ConfigBaseApi
  {
    /// <summary>
    /// Each instance builds its own Config and wraps it before passing it to the base class.
    /// </summary>
    public ConfigApi()
      : base(new Wrapper(new Config()))
    {
    }
  }
}
