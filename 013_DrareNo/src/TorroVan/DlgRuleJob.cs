using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using DrareNo.Base;

namespace DrareNo.TorroVan
{
	/// <summary>
	/// Edits an import-job rule: the job (":job:" and its id), the batch path and file name
	/// expressions, and the variables sent with batch and documents, one "label=value" a line,
	/// where the value is an expression or "key#expression".
	/// </summary>
	internal class DlgRuleJob : Form
	{
		Config.Rule					_rule;
		List<DrareNo.Node>			_jobs;
		readonly ComboBox			ctlJobs = new ComboBox { Name = "ctlJobs", Left = 120, Top = 12, Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
		readonly TextBox			ctlPath = new TextBox { Name = "ctlPath", Left = 120, Top = 40, Width = 250 };
		readonly TextBox			ctlName = new TextBox { Name = "ctlName", Left = 120, Top = 68, Width = 250 };
		readonly TextBox			ctlFields = new TextBox { Name = "ctlFields", Left = 120, Top = 96, Width = 250, Height = 112, Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
		readonly Button				btnOk = new Button { Name = "btnOk", Text = "OK", Left = 214, Top = 216, DialogResult = DialogResult.OK };

		public DlgRuleJob()
		{
			var btnCancel = new Button { Name = "btnCancel", Text = "Cancel", Left = 295, Top = 216, DialogResult = DialogResult.Cancel };
			Controls.Add(new Label { Text = "Import job", Left = 12, Top = 15, Width = 100 });
			Controls.Add(new Label { Text = "Batch path", Left = 12, Top = 43, Width = 100 });
			Controls.Add(new Label { Text = "File name", Left = 12, Top = 71, Width = 100 });
			Controls.Add(new Label { Text = "Variables", Left = 12, Top = 99, Width = 100 });
			Controls.AddRange(new Control[] { ctlJobs, ctlPath, ctlName, ctlFields, btnOk, btnCancel });
			btnOk.Click += btnOk_Click;
			ctlJobs.SelectedIndexChanged += (sender, e) => btnOk.Enabled = ctlJobs.SelectedIndex >= 0;
			AcceptButton = btnOk;
			CancelButton = btnCancel;
			ClientSize = new System.Drawing.Size(382, 251);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = ShowIcon = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Import Job";
		}

		public void Init(Config config, Config.Connection connection, Config.Rule rule)
		{
			_rule = rule;
			_jobs = connection.GetNodes(":jobs");
			foreach (var job in _jobs)
			{
				int index = ctlJobs.Items.Add(job.Name);
				if (rule.ObjectType == ":job:" + job.Id)
					ctlJobs.SelectedIndex = index;
			}
			btnOk.Enabled = ctlJobs.SelectedIndex >= 0;
			ctlPath.Text = rule.Guid;
			// "name" is what an unnamed rule holds
			ctlName.Text = rule.Name;
			ctlFields.Lines = rule.Fields.Select(f => f.Label + "=" + f.Value).ToArray();
		}

		void btnOk_Click(object sender, System.EventArgs e)
		{
			_rule.ObjectType = ":job:" + _jobs[ctlJobs.SelectedIndex].Id;
			_rule.Guid = ctlPath.Text;
			_rule.Name = ctlName.Text;
			_rule.Fields.Clear();
			foreach (var line in ctlFields.Lines.Where(l => l.Contains('=')))
			{
				int index = line.IndexOf('=');
				_rule.Fields.Add(new DrareNo.Base.Field(line.Substring(0, index).Trim(), line.Substring(index + 1).Trim()));
			}
		}
	}
}
