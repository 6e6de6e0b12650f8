using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace DrareNo.Base
{
    /// <summary>
    /// Edits the name and the attributes of a connection, one text box each. The connection keeps
    /// its password encrypted, so the box shows it decrypted and masked, and OK encrypts it again.
    /// </summary>
    public sealed class DlgConnection : Form
    {
        private ConnectionBase _connection;
        private readonly Dictionary<string, TextBox> _boxes = new Dictionary<string, TextBox>();

        public void Init(ConnectionBase connection)
        {
            Init(null, connection);
        }

        /// <summary>
        /// The attributes are those the configuration names, or without one those the connection
        /// writes.
        /// </summary>
        public void Init(ConfigBase config, ConnectionBase connection)
        {
            _connection = connection;
            var sb = new StringBuilder();
            using (var xml = XmlWriter.Create(sb, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment }))
            {
                xml.WriteStartElement("connection");
                connection.Write(xml);
                xml.WriteEndElement();
            }
            var stored = XElement.Parse(sb.ToString()).Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value);

            AddRow("name", connection.Name);
            foreach (var label in config?.ConnectionAttributes ?? stored.Keys.Where(k => k != "name").ToList())
            {
                stored.TryGetValue(label, out var value);
                AddRow(label, IsPassword(label) && !string.IsNullOrEmpty(value) ? Crypto.Decrypt(value) : value);
            }
            DialogButtons.Add(this, 12 + 28 * _boxes.Count, OnOK);
        }

        private static bool IsPassword(string label)
        {
            return label.Equals("password", System.StringComparison.InvariantCultureIgnoreCase);
        }

        private void AddRow(string label, string value)
        {
            var top = 12 + 28 * _boxes.Count;
            Controls.Add(new Label { Text = label, Left = 12, Top = top + 3, Width = 100 });
            var box = new TextBox { Name = "txt" + label, Text = value ?? "", Left = 120, Top = top, Width = 250, UseSystemPasswordChar = IsPassword(label) };
            Controls.Add(box);
            _boxes.Add(label, box);
        }

        private void OnOK()
        {
            _connection.Name = _boxes["name"].Text;
            foreach (var box in _boxes.Where(b => b.Key != "name"))
                _connection.SetAttribute(box.Key, IsPassword(box.Key) ? Crypto.Encrypt(box.Value.Text) : box.Value.Text);
        }
    }

    /// <summary>
    /// The OK and Cancel buttons of the plain dialogs, placed at the given height.
    /// </summary>
    public static class DialogButtons
    {
        public static void Add(Form form, int top, System.Action onOK)
        {
            var ok = new Button { Name = "btnOK", Text = "OK", Left = 214, Top = top + 8, DialogResult = DialogResult.OK };
            var cancel = new Button { Name = "btnCancel", Text = "Cancel", Left = 295, Top = top + 8, DialogResult = DialogResult.Cancel };
            ok.Click += (sender, e) => onOK();
            form.Controls.Add(ok);
            form.Controls.Add(cancel);
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            form.ClientSize = new System.Drawing.Size(382, top + 43);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = form.MinimizeBox = form.ShowIcon = false;
            form.StartPosition = FormStartPosition.CenterParent;
            form.Text = form.GetType().Name.Substring(3);
        }
    }
}
