using System.Linq;
using System.Windows.Forms;
using DrareNo.Base;

namespace DrareNo.GoogleDocs
{
    /// <summary>
    /// Edits a rule: its name (an expression such as name + extension), the folder path it works
    /// in, and its type, one of those the connection offers.
    /// </summary>
    internal sealed class DlgRule : Form
    {
        private Config.Rule rule;
        private ObjectType[] types;
        private readonly TextBox txtName = new TextBox { Name = "txtName", Left = 120, Top = 12, Width = 250 };
        private readonly TextBox txtPath = new TextBox { Name = "txtPath", Left = 120, Top = 40, Width = 250 };
        private readonly ComboBox cmbType = new ComboBox { Name = "cmbType", Left = 120, Top = 68, Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };

        public void Init(Config config, Config.Connection connection, Config.Rule rule)
        {
            this.rule = rule;
            types = connection.target.GetObjectTypes("").ToArray();
            Controls.Add(new Label { Text = "Name", Left = 12, Top = 15, Width = 100 });
            Controls.Add(new Label { Text = "Path", Left = 12, Top = 43, Width = 100 });
            Controls.Add(new Label { Text = "Type", Left = 12, Top = 71, Width = 100 });
            txtName.Text = rule.name;
            txtPath.Text = rule.path;
            cmbType.Items.AddRange(types.Select(t => (object)t.Name).ToArray());
            cmbType.SelectedIndex = System.Array.FindIndex(types, t => t.Id == rule.objectType);
            Controls.AddRange(new Control[] { txtName, txtPath, cmbType });
            DialogButtons.Add(this, 96, OnOK);
        }

        private void OnOK()
        {
            rule.name = txtName.Text;
            rule.path = txtPath.Text;
            if (cmbType.SelectedIndex >= 0)
                rule.objectType = types[cmbType.SelectedIndex].Id;
        }
    }
}
