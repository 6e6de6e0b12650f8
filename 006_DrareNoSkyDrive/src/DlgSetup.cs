using System;
using System.Windows.Forms;
using DrareNo.Base;

namespace DrareNo.SkyDrive
{
    /// <summary>
    /// Edits the configuration: connections, their rule sets (with DlgRuleSet) and the rules of
    /// each rule set; OK writes the configuration back to its file.
    /// </summary>
    internal class DlgSetup : Form
    {
        private Config config;
        private TreeView ctlTree;
        private Button btnAddConnection;
        private Button btnAddRuleSet;
        private Button btnAddRule;
        private Button btnModify;
        private Button btnDelete;
        private Label label1;
        private Label label2;
        private Label label3;
        private TextBox ctlName;
        private TextBox ctlPath;
        private ComboBox ctlType;
        private Button btnOk;
        private Button btnCancel;
        private bool filling;

        public DlgSetup()
        {
            InitializeComponent();
        }

        public void Init(Config config)
        {
            this.config = config;
            foreach (Config.Connection connection in config.Connections)
            {
                TreeNode node = AddNode(ctlTree.Nodes, connection);
                foreach (Config.RuleSet ruleSet in connection.ruleSets)
                {
                    TreeNode child = AddNode(node.Nodes, ruleSet);
                    foreach (Config.Rule rule in ruleSet.rules)
                        AddNode(child.Nodes, rule);
                }
            }
            ctlTree.ExpandAll();
            ShowSelected();
        }

        private static TreeNode AddNode(TreeNodeCollection nodes, Base.Node item)
        {
            TreeNode node = nodes.Add("");
            node.Tag = item;
            SetText(node);
            return node;
        }

        private static void SetText(TreeNode node)
        {
            if (node.Tag is Config.Connection connection) node.Text = connection.GetDisplayName();
            else if (node.Tag is Config.RuleSet ruleSet) node.Text = ruleSet.GetDisplayName();
            else if (node.Tag is Config.Rule rule) node.Text = string.Format("{0} ({1})", rule.name, rule.objectType);
        }

        // The selected node, or its ancestor of the given kind
        private TreeNode Selected(NodeType type)
        {
            TreeNode node = ctlTree.SelectedNode;
            while (node != null && ((Base.Node)node.Tag).GetNodeType() != type)
                node = node.Parent;
            return node;
        }

        private void ShowSelected()
        {
            filling = true;
            Base.Node item = ctlTree.SelectedNode?.Tag as Base.Node;
            Config.Rule rule = item as Config.Rule;
            ctlName.Text = item is Config.Connection connection ? connection.name : rule?.name ?? "";
            ctlPath.Text = rule?.path ?? "";
            ctlType.SelectedItem = rule?.objectType;
            ctlName.Enabled = item is Config.Connection || rule != null;
            ctlPath.Enabled = ctlType.Enabled = rule != null;
            btnAddRuleSet.Enabled = item != null;
            btnAddRule.Enabled = btnModify.Enabled = Selected(NodeType.RuleSet) != null;
            btnDelete.Enabled = item != null;
            filling = false;
        }

        private void ctlTree_AfterSelect(object sender, TreeViewEventArgs e)
        {
            ShowSelected();
        }

        private void ctlField_Changed(object sender, EventArgs e)
        {
            if (filling || ctlTree.SelectedNode == null) return;
            if (ctlTree.SelectedNode.Tag is Config.Connection connection) connection.name = ctlName.Text;
            if (ctlTree.SelectedNode.Tag is Config.Rule rule)
            {
                rule.name = ctlName.Text;
                rule.path = ctlPath.Text;
                rule.objectType = ctlType.Text;
            }
            SetText(ctlTree.SelectedNode);
        }

        private void btnAddConnection_Click(object sender, EventArgs e)
        {
            Config.Connection connection = new Config.Connection(config) { name = "SkyDrive" };
            config.Connections.Add(connection);
            ctlTree.SelectedNode = AddNode(ctlTree.Nodes, connection);
        }

        private void btnAddRuleSet_Click(object sender, EventArgs e)
        {
            TreeNode node = Selected(NodeType.Connection);
            Config.RuleSet ruleSet = new Config.RuleSet();
            if (!EditRuleSet(ruleSet)) return;
            ((Config.Connection)node.Tag).ruleSets.Add(ruleSet);
            ctlTree.SelectedNode = AddNode(node.Nodes, ruleSet);
        }

        private void btnAddRule_Click(object sender, EventArgs e)
        {
            TreeNode node = Selected(NodeType.RuleSet);
            Config.Rule rule = new Config.Rule { objectType = "Document" };
            ((Config.RuleSet)node.Tag).rules.Add(rule);
            ctlTree.SelectedNode = AddNode(node.Nodes, rule);
            ctlName.Focus();
        }

        private void btnModify_Click(object sender, EventArgs e)
        {
            TreeNode node = Selected(NodeType.RuleSet);
            if (EditRuleSet((Config.RuleSet)node.Tag)) SetText(node);
        }

        private bool EditRuleSet(Config.RuleSet ruleSet)
        {
            DlgRuleSet dlg = new DlgRuleSet();
            dlg.Init(config, ruleSet);
            return dlg.ShowDialog() == DialogResult.OK;
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            TreeNode node = ctlTree.SelectedNode;
            if (node.Tag is Config.Connection connection) config.Connections.Remove(connection);
            if (node.Tag is Config.RuleSet ruleSet) ((Config.Connection)node.Parent.Tag).ruleSets.Remove(ruleSet);
            if (node.Tag is Config.Rule rule) ((Config.RuleSet)node.Parent.Tag).rules.Remove(rule);
            node.Remove();
            ShowSelected();
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            try
            {
                config.WriteConfig();
            }
            catch (Exception ex)
            {
                config.Log(ErrorLevel.Error, ErrorCode.Invalid_File, "The configuration cannot be written", ex);
                config.DisplayLog();
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.ctlTree = new System.Windows.Forms.TreeView();
            this.btnAddConnection = new System.Windows.Forms.Button();
            this.btnAddRuleSet = new System.Windows.Forms.Button();
            this.btnAddRule = new System.Windows.Forms.Button();
            this.btnModify = new System.Windows.Forms.Button();
            this.btnDelete = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.ctlName = new System.Windows.Forms.TextBox();
            this.ctlPath = new System.Windows.Forms.TextBox();
            this.ctlType = new System.Windows.Forms.ComboBox();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // ctlTree
            // 
            this.ctlTree.HideSelection = false;
            this.ctlTree.Location = new System.Drawing.Point(12, 12);
            this.ctlTree.Name = "ctlTree";
            this.ctlTree.Size = new System.Drawing.Size(300, 260);
            this.ctlTree.TabIndex = 0;
            this.ctlTree.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.ctlTree_AfterSelect);
            // 
            // buttons of the tree
            // 
            this.btnAddConnection.Location = new System.Drawing.Point(324, 12);
            this.btnAddConnection.Size = new System.Drawing.Size(130, 28);
            this.btnAddConnection.Text = "Add connection";
            this.btnAddConnection.Click += new System.EventHandler(this.btnAddConnection_Click);
            this.btnAddRuleSet.Location = new System.Drawing.Point(324, 46);
            this.btnAddRuleSet.Size = new System.Drawing.Size(130, 28);
            this.btnAddRuleSet.Text = "Add rule set...";
            this.btnAddRuleSet.Click += new System.EventHandler(this.btnAddRuleSet_Click);
            this.btnAddRule.Location = new System.Drawing.Point(324, 80);
            this.btnAddRule.Size = new System.Drawing.Size(130, 28);
            this.btnAddRule.Text = "Add rule";
            this.btnAddRule.Click += new System.EventHandler(this.btnAddRule_Click);
            this.btnModify.Location = new System.Drawing.Point(324, 114);
            this.btnModify.Size = new System.Drawing.Size(130, 28);
            this.btnModify.Text = "Rule set...";
            this.btnModify.Click += new System.EventHandler(this.btnModify_Click);
            this.btnDelete.Location = new System.Drawing.Point(324, 148);
            this.btnDelete.Size = new System.Drawing.Size(130, 28);
            this.btnDelete.Text = "Delete";
            this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
            // 
            // fields of the selected connection or rule
            // 
            this.label1.Location = new System.Drawing.Point(12, 284);
            this.label1.Size = new System.Drawing.Size(80, 22);
            this.label1.Text = "Name";
            this.ctlName.Location = new System.Drawing.Point(100, 284);
            this.ctlName.Size = new System.Drawing.Size(354, 22);
            this.ctlName.TextChanged += new System.EventHandler(this.ctlField_Changed);
            this.label2.Location = new System.Drawing.Point(12, 314);
            this.label2.Size = new System.Drawing.Size(80, 22);
            this.label2.Text = "Path (id)";
            this.ctlPath.Location = new System.Drawing.Point(100, 314);
            this.ctlPath.Size = new System.Drawing.Size(354, 22);
            this.ctlPath.TextChanged += new System.EventHandler(this.ctlField_Changed);
            this.label3.Location = new System.Drawing.Point(12, 344);
            this.label3.Size = new System.Drawing.Size(80, 22);
            this.label3.Text = "Type";
            this.ctlType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ctlType.Items.AddRange(new object[] { "Document", "Folder" });
            this.ctlType.Location = new System.Drawing.Point(100, 344);
            this.ctlType.Size = new System.Drawing.Size(150, 24);
            this.ctlType.SelectedIndexChanged += new System.EventHandler(this.ctlField_Changed);
            // 
            // btnOk, btnCancel
            // 
            this.btnOk.Location = new System.Drawing.Point(248, 384);
            this.btnOk.Size = new System.Drawing.Size(100, 28);
            this.btnOk.Text = "OK";
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(354, 384);
            this.btnCancel.Size = new System.Drawing.Size(100, 28);
            this.btnCancel.Text = "Cancel";
            // 
            // DlgSetup
            // 
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(466, 424);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.ctlTree, this.btnAddConnection, this.btnAddRuleSet, this.btnAddRule, this.btnModify, this.btnDelete,
                this.label1, this.ctlName, this.label2, this.ctlPath, this.label3, this.ctlType, this.btnOk, this.btnCancel });
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DlgSetup";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "DrareNo for SkyDrive - Setup";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
