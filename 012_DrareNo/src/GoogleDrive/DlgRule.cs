using System.Collections.Generic;
using System.Windows.Forms;

using DrareNo.Base;

namespace DrareNo.GoogleDrive
{
	/// <summary>
	/// Edits a rule: the object type it exports as, its name expression, typed or built in the
	/// scripting editor ("..."), and the Drive id of its folder, empty for the top of the drive.
	/// </summary>
	internal class DlgRule : Form
	{
		Config						_config;
		Config.Rule					_rule;
		List<ObjectType>			_objectTypes;
		readonly ComboBox			ctlObjectTypes = new ComboBox { Name = "ctlObjectTypes", Left = 120, Top = 12, Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
		readonly TextBox			ctlName = new TextBox { Name = "ctlName", Left = 120, Top = 40, Width = 216 };
		readonly Button				btnName = new Button { Name = "btnName", Text = "...", Left = 340, Top = 39, Width = 30 };
		readonly TextBox			ctlPath = new TextBox { Name = "ctlPath", Left = 120, Top = 68, Width = 250 };
		readonly Button				btnOk = new Button { Name = "btnOk", Text = "OK", Left = 214, Top = 104, DialogResult = DialogResult.OK };

		public DlgRule()
		{
			var btnCancel = new Button { Name = "btnCancel", Text = "Cancel", Left = 295, Top = 104, DialogResult = DialogResult.Cancel };
			Controls.Add(new Label { Text = "Object type", Left = 12, Top = 15, Width = 100 });
			Controls.Add(new Label { Text = "Name", Left = 12, Top = 43, Width = 100 });
			Controls.Add(new Label { Text = "Folder id", Left = 12, Top = 71, Width = 100 });
			Controls.AddRange(new Control[] { ctlObjectTypes, ctlName, btnName, ctlPath, btnOk, btnCancel });
			btnOk.Click += btnOk_Click;
			btnName.Click += btnName_Click;
			ctlObjectTypes.SelectedIndexChanged += (sender, e) => btnOk.Enabled = ctlObjectTypes.SelectedIndex >= 0;
			AcceptButton = btnOk;
			CancelButton = btnCancel;
			ClientSize = new System.Drawing.Size(382, 139);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = ShowIcon = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Rule";
		}

		public void Init(Config config, Config.Connection connection, Config.Rule rule)
		{
			_config = config;
			_rule = rule;
			_objectTypes = connection.GetObjectTypes("");
			foreach(ObjectType objectType in _objectTypes)
			{
				int index = ctlObjectTypes.Items.Add(objectType.Name);
				if(objectType.Id == rule.ObjectType)
					ctlObjectTypes.SelectedIndex = index;
			}
			btnOk.Enabled = ctlObjectTypes.SelectedIndex >= 0;
			ctlName.Text = rule.Name;
			ctlPath.Text = rule.Path;
		}

		void btnName_Click(object sender, System.EventArgs e)
		{
			DlgScripting dlg = new DlgScripting();
			dlg.Init(_config, ctlName.Text);
			if(dlg.ShowDialog() == DialogResult.OK)
				ctlName.Text = dlg.Value;
		}

		void btnOk_Click(object sender, System.EventArgs e)
		{
			_rule.ObjectType = _objectTypes[ctlObjectTypes.SelectedIndex].Id;
			_rule.Name = ctlName.Text;
			_rule.Path = ctlPath.Text;
		}
	}
}
