/*
 * Provides an output API over OutputBaseApi, built from its own Config and a fixed GUID string.
 * Setup opens a settings dialog bound to that Config, and AddSignal only raises a warning.
 */
using DrareNo.Base;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DrareNo.DropBox
{
  [ClassInterface(ClassInterfaceType.None)]
  public class OutputApi : OutputBaseApi
  {
    public OutputApi()
      : base(new Config(), "ffb782d2-c02c-400b-a70c-380d5ac9a1b0")
    {
    }

    public override bool Setup()
    {
      Application.EnableVisualStyles();
      // If the base class reports it is not initialized, Setup returns false without opening the
      // dialog.
      if (!this.IsInitialized())
        return false;
      DlgSetup dlgSetup = new DlgSetup();
      dlgSetup.Init((Config) this.Config);
      return dlgSetup.ShowDialog() == DialogResult.OK;
    }

    public override bool AddSignal(string currentType, string currentName)
    {
      this.Config.Warn(ErrorCode.AddLayerFailed, "Not supported", "Dropbox.OutputApi.AddSignal:: AddSignal is not supported", null);
      // The call still returns true after the warning.
      return true;
    }
  }
}
