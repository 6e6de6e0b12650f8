using System.Linq;
using System.Windows.Forms;

namespace DrareNo.Base
{
    /// <summary>
    /// Edits the name of a rule set, the object type it applies to (one of the configured types,
    /// or any other) and its condition, an expression such as fields["Invoice.Total"] != "".
    /// </summary>
    public sealed class DlgRuleSet : Form
    {
        private RuleSetBase _ruleSet;
        private readonly TextBox txtName = new TextBox { Name = "txtName", Left = 120, Top = 12, Width = 250 };
        private readonly ComboBox cmbType = new ComboBox { Name = "cmbType", Left = 120, Top = 40, Width = 250 };
        private readonly TextBox txtCondition = new TextBox { Name = "txtCondition", Left = 120, Top = 68, Width = 250, Height = 80, Multiline = true, ScrollBars = ScrollBars.Vertical };

        public void Init(Config config, RuleSetBase ruleSet)
        {
            _ruleSet = ruleSet;
            Controls.Add(new Label { Text = "Name", Left = 12, Top = 15, Width = 100 });
            Controls.Add(new Label { Text = "Type", Left = 12, Top = 43, Width = 100 });
            Controls.Add(new Label { Text = "Condition", Left = 12, Top = 71, Width = 100 });
            cmbType.Items.AddRange(config.Types.Select(t => (object)t.Name).ToArray());
            txtName.Text = ruleSet.GetDisplayName();
            cmbType.Text = ruleSet.Type ?? "";
            txtCondition.Text = ruleSet.Condition ?? "";
            Controls.AddRange(new Control[] { txtName, cmbType, txtCondition });
            DialogButtons.Add(this, 148, OnOK);
        }

        private void OnOK()
        {
            _ruleSet.Name = txtName.Text;
            _ruleSet.Type = cmbType.Text;
            _ruleSet.Condition = txtCondition.Text;
        }
    }
}
