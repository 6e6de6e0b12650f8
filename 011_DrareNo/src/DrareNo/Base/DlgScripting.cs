using System.Windows.Forms;

namespace DrareNo.Base
{
    /// <summary>
    /// Edits the expression that gives a value, e.g. name + "_" + fields["Invoice.Number"]. A
    /// double click on a configured field inserts it at the caret. OK leaves the text in Value.
    /// </summary>
    public sealed class DlgScripting : Form
    {
        private readonly TextBox txtValue = new TextBox { Name = "txtValue", Left = 12, Top = 12, Width = 358, Height = 80, Multiline = true, ScrollBars = ScrollBars.Vertical };
        private readonly ListBox lstFields = new ListBox { Name = "lstFields", Left = 12, Top = 100, Width = 358, Height = 108 };

        public string Value { get; private set; }

        public void Init(Config config, string value)
        {
            Value = value ?? "";
            txtValue.Text = Value;
            lstFields.Items.Add("name");
            foreach (var type in config.Types)
                foreach (var field in type.Fields)
                    lstFields.Items.Add("fields[\"" + type.Name + "." + field.Label + "\"]");
            lstFields.DoubleClick += (sender, e) => txtValue.SelectedText = (string)lstFields.SelectedItem ?? "";
            Controls.AddRange(new Control[] { txtValue, lstFields });
            DialogButtons.Add(this, 208, () => Value = txtValue.Text);
        }
    }
}
