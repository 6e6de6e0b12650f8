/*
 * Builds a COM-visible configuration API by handing the base class a new Config wrapped in a
 * Wrapper.
 */
using DrareNo.Base;
using System.Runtime.InteropServices;

namespace DrareNo.DropBox
{
  [ClassInterface(ClassInterfaceType.None)]
  public class ConfigApi : ConfigBaseApi
  {
    public ConfigApi()
      : base(new Wrapper(new Config()))
    {
    }
  }
}
