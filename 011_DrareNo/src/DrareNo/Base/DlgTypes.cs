using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace DrareNo.Base
{
    /// <summary>
    /// Edits the types of a configuration and their fields, one "Type.Field" a line; a line
    /// without a dot is a type without fields.
    /// </summary>
    public sealed class DlgTypes : Form
    {
        private Config _config;
        private readonly TextBox txtTypes = new TextBox { Name = "txtTypes", Left = 12, Top = 12, Width = 358, Height = 196, Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };

        public void Init(Config config)
        {
            _config = config;
            txtTypes.Lines = config.Types.SelectMany(t => t.Fields.Count == 0 ? new[] { t.Name } : t.Fields.Select(f => t.Name + "." + f.Label)).ToArray();
            Controls.Add(txtTypes);
            DialogButtons.Add(this, 208, OnOK);
        }

        // A type or field that stays keeps its code and value
        private void OnOK()
        {
            var types = new List<Type>();
            foreach (var line in txtTypes.Lines.Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                var dot = line.IndexOf('.');
                var name = dot < 0 ? line : line.Substring(0, dot);
                var old = _config.Types.Find(t => t.Name == name);
                var type = types.Find(t => t.Name == name);
                if (type == null)
                    types.Add(type = new Type(name, old?.Code ?? "Default"));
                if (dot >= 0)
                    type.Fields.Add(new Field(old?.Fields.Find(f => f.Label == line.Substring(dot + 1)) ?? new Field(line.Substring(dot + 1))));
            }
            _config.Types.Clear();
            _config.Types.AddRange(types);
        }
    }
}
