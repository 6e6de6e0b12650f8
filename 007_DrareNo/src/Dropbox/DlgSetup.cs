using System;
using System.Windows.Forms;
using DrareNo.Base;

namespace DrareNo.DropBox
{
    /// <summary>
    /// Shows the connections, rule sets and rules of a configuration as a tree and the attributes
    /// of the selected one in a grid. Add and Delete change the tree; OK writes the configuration.
    /// </summary>
    internal sealed class DlgSetup : Form
    {
        private Config _config;
        private System.Windows.Forms.TreeView tvConfig;
        private System.Windows.Forms.DataGridView dgvAttributes;
        private System.Windows.Forms.FlowLayoutPanel pnlButtons;
        private System.Windows.Forms.Button btnAdd;
        private System.Windows.Forms.Button btnDelete;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;

        public DlgSetup()
        {
            InitializeComponent();
        }

        public void Init(Config config)
        {
            _config = config;
            tvConfig.Nodes.Clear();
            foreach (var connection in config.Connections)
            {
                var connectionNode = AddNode(tvConfig.Nodes, connection);
                foreach (var ruleSet in connection.RuleSets)
                {
                    var ruleSetNode = AddNode(connectionNode.Nodes, ruleSet);
                    foreach (var rule in ruleSet.Rules)
                        AddNode(ruleSetNode.Nodes, rule);
                }
            }
            tvConfig.ExpandAll();
        }

        private static TreeNode AddNode(TreeNodeCollection nodes, object item)
        {
            var node = nodes.Add(GetText(item));
            node.Tag = item;
            return node;
        }

        private static string GetText(object item)
        {
            if (item is ConnectionBase connection)
                return "Connection " + connection.GetDisplayName();
            if (item is RuleSetBase ruleSet)
                return "Rule set " + ruleSet.GetDisplayName();
            var rule = (Config.Rule)item;
            return "Rule " + rule.Path + "/" + rule.Name;
        }

        private void tvConfig_AfterSelect(object sender, TreeViewEventArgs e)
        {
            dgvAttributes.Rows.Clear();
            if (e.Node.Tag is Config.Connection connection)
            {
                foreach (var label in _config.ConnectionAttributes)
                {
                    connection.Values.TryGetValue(label, out var value);
                    dgvAttributes.Rows.Add(label, value);
                }
            }
            else if (e.Node.Tag is Config.RuleSet ruleSet)
            {
                dgvAttributes.Rows.Add("name", ruleSet.Name);
                dgvAttributes.Rows.Add("type", ruleSet.Type);
                dgvAttributes.Rows.Add("condition", ruleSet.Condition);
            }
            else if (e.Node.Tag is Config.Rule rule)
            {
                foreach (var label in _config.RuleAttributes)
                    dgvAttributes.Rows.Add(label, rule.Get(label));
            }
        }

        private void dgvAttributes_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            var node = tvConfig.SelectedNode;
            if (e.RowIndex < 0 || e.ColumnIndex != 1 || node == null)
                return;
            var label = (string)dgvAttributes.Rows[e.RowIndex].Cells[0].Value;
            var value = dgvAttributes.Rows[e.RowIndex].Cells[1].Value as string ?? "";
            if (node.Tag is Config.Connection connection)
                connection.Set(label, value);
            else if (node.Tag is Config.RuleSet ruleSet && label == "name")
                ruleSet.Name = value;
            else if (node.Tag is Config.RuleSet ruleSet2)
                ruleSet2.SetAttribute(label, value);
            else
                ((Config.Rule)node.Tag).SetAttribute(label, value);
            node.Text = GetText(node.Tag);
        }

        /// <summary>
        /// Adds a connection when nothing is selected, a rule set holding one rule to the selected
        /// connection, and a rule to the selected rule set (or to the rule set of the selected rule).
        /// </summary>
        private void btnAdd_Click(object sender, EventArgs e)
        {
            var node = tvConfig.SelectedNode;
            if (node?.Tag is Config.Rule)
                node = node.Parent;
            if (node == null)
            {
                var connection = new Config.Connection(_config);
                _config.Connections.Add(connection);
                node = AddNode(tvConfig.Nodes, connection);
            }
            else if (node.Tag is Config.Connection connection)
            {
                var ruleSet = connection.CreateRuleSet();
                connection.RuleSets.Add(ruleSet);
                node = AddNode(node.Nodes, ruleSet);
                var rule = ruleSet.CreateRule();
                ruleSet.Rules.Add(rule);
                AddNode(node.Nodes, rule);
            }
            else
            {
                var ruleSet = (Config.RuleSet)node.Tag;
                var rule = ruleSet.CreateRule();
                ruleSet.Rules.Add(rule);
                node = AddNode(node.Nodes, rule);
            }
            tvConfig.SelectedNode = node;
            node.ExpandAll();
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            var node = tvConfig.SelectedNode;
            if (node == null)
                return;
            if (node.Tag is Config.Connection connection)
                _config.Connections.Remove(connection);
            else if (node.Tag is Config.RuleSet ruleSet)
                ((ConnectionBase)node.Parent.Tag).RuleSets.Remove(ruleSet);
            else
                ((RuleSetBase)node.Parent.Tag).Rules.Remove((RuleBase)node.Tag);
            node.Remove();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            dgvAttributes.EndEdit();
            _config.WriteConfig();
            DialogResult = DialogResult.OK;
        }

        private void InitializeComponent()
        {
            this.tvConfig = new System.Windows.Forms.TreeView();
            this.dgvAttributes = new System.Windows.Forms.DataGridView();
            this.pnlButtons = new System.Windows.Forms.FlowLayoutPanel();
            this.btnAdd = new System.Windows.Forms.Button();
            this.btnDelete = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.dgvAttributes)).BeginInit();
            this.pnlButtons.SuspendLayout();
            this.SuspendLayout();

            this.tvConfig.Dock = System.Windows.Forms.DockStyle.Left;
            this.tvConfig.HideSelection = false;
            this.tvConfig.Name = "tvConfig";
            this.tvConfig.Width = 220;
            this.tvConfig.TabIndex = 0;
            this.tvConfig.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tvConfig_AfterSelect);

            this.dgvAttributes.AllowUserToAddRows = false;
            this.dgvAttributes.AllowUserToDeleteRows = false;
            this.dgvAttributes.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dgvAttributes.Columns.Add("colAttribute", "Attribute");
            this.dgvAttributes.Columns.Add("colValue", "Value");
            this.dgvAttributes.Columns[0].ReadOnly = true;
            this.dgvAttributes.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dgvAttributes.Name = "dgvAttributes";
            this.dgvAttributes.RowHeadersVisible = false;
            this.dgvAttributes.TabIndex = 1;
            this.dgvAttributes.CellValueChanged += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvAttributes_CellValueChanged);

            this.pnlButtons.Controls.Add(this.btnCancel);
            this.pnlButtons.Controls.Add(this.btnOK);
            this.pnlButtons.Controls.Add(this.btnDelete);
            this.pnlButtons.Controls.Add(this.btnAdd);
            this.pnlButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlButtons.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.pnlButtons.Height = 35;
            this.pnlButtons.Name = "pnlButtons";

            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Text = "Add";
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);

            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Text = "Delete";
            this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);

            this.btnOK.Name = "btnOK";
            this.btnOK.Text = "OK";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);

            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Text = "Cancel";

            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(640, 360);
            this.Controls.Add(this.dgvAttributes);
            this.Controls.Add(this.tvConfig);
            this.Controls.Add(this.pnlButtons);
            this.Name = "DlgSetup";
            this.ShowIcon = false;
            this.Text = "Dropbox setup";
            ((System.ComponentModel.ISupportInitialize)(this.dgvAttributes)).EndInit();
            this.pnlButtons.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
