using DrareNo.Base;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DrareNo.GoogleDrive
{
	[ClassInterface(ClassInterfaceType.None)]
	public class OutputApi : OutputBaseApi
	{
		public OutputApi()
			: base(new Config())
		{
		}

		public override bool Setup()
		{
			Application.EnableVisualStyles();
			// Setup fails without showing a dialog when not initialized.
			if(!IsInitialized())
				return false;
			DlgSetup dlgSetup = new DlgSetup();
			dlgSetup.Init((Config)Config);
			// Only OK counts as success; closing or cancelling returns false.
			return dlgSetup.ShowDialog() == DialogResult.OK;
		}
	}
}
