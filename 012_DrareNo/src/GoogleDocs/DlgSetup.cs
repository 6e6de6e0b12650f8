/*
 * Edits the in-memory config as a tree of connections, rule sets and rules on the left and a
 * detail list on the right, and writes it out with config.WriteConfig only when OK is pressed.
 * Each tree node's Tag holds the config object it shows. Each list row's Tag holds a child rule
 * set or rule, or, when a rule is selected, a field ID; handlers cast these tags back to Node and
 * branch on GetNodeType. The connection field follows the tree selection and is set in
 * ctlTree_AfterSelect; naming, adding, copying and moving all read it. Changes are applied to the
 * config lists, tree children and list rows at matching indices, so their orders must stay equal.
 * Init must run before the form is used, because UpdateControls reads config.
 */
using Google.GData.Client;
using Google.GData.Documents;
using DrareNo;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DrareNo.Base;

namespace DrareNo.GoogleDocs {
    using Node = DrareNo.Base.Node;
    
    internal partial class DlgSetup : Form {

        /// <summary>
        /// Configuration being edited, set by Init; every child dialog receives it, and btnOK_Click
        /// saves it.
        /// </summary>
        Config config;
        /// <summary>
        /// Set while SwapTreeNode and the move handlers detach or reselect tree nodes, so that
        /// ctlTree_AfterSelect returns early instead of rebuilding the list and resetting
        /// connection.
        /// </summary>
        bool lockTree;
        /// <summary>
        /// Connection that owns the node last selected in the tree; null until a selection is made,
        /// which UpdateControls checks before asking its target for IsReady.
        /// </summary>
        Config.Connection connection;

        public DlgSetup() {
            InitializeComponent();
            lockTree = false;
        }

        ~DlgSetup() { 
        }

        /// <summary>
        /// Builds one root tree node per configured connection and lets FillTree add the rule sets
        /// and rules beneath it. It then creates the two list columns, whose headers the Enum
        /// methods later rename for each node type.
        /// </summary>
        public void Init(Config config) {
            this.config = config;
            foreach (Config.Connection c in config.Connections) {
                TreeNode rootNode = new TreeNode();
                rootNode.Tag = c;
                FillTree(rootNode);
                ctlTree.Nodes.Add(rootNode);
            }
            ctlList.Columns.Add("Name", 150, HorizontalAlignment.Center);
            // A width of -2 auto-sizes the column to its header and, as the last column, stretches
            // it over the list's remaining width.
            ctlList.Columns.Add("Filter", -2, HorizontalAlignment.Left);
            // Nothing is selected yet, so node is null and most toolbar buttons start disabled.
            UpdateControls();
        }

        /// <summary>
        /// Shows one row per index field of the rule's object type. The row Tag holds the field ID
        /// and the row Name holds the mapped value; the context-menu handlers read both back to
        /// rebuild rule.Fields.
        /// </summary>
        private void EnumFields(Node node) {
            if (node.GetNodeType() != NodeType.Rule) return;
            ctlList.Columns[0].Text = "Label";
            ctlList.Columns[1].Text = "Value";
            ctlList.Items.Clear();
            Config.Rule rule = (Config.Rule)node;
            List<IndexField> fields = new List<IndexField>();
            // The index fields come from the connected target for the rule's objectType, so the
            // rows depend on connection pointing at this rule's connection.
            fields = connection.target.GetIndexFields(rule.objectType);
            foreach (IndexField field in fields) {
                string label = field.Name;
                // A trailing asterisk marks fields the target reports as required.
                if (field.Required) label += "*";
                ListViewItem item = new ListViewItem(label);
                // Images 8 and 7 in imageList1 are the special-field and plain field bitmaps.
                item.ImageIndex = field.Required ? 8 : 7; // special field
                item.Tag = field.Id;
                string value = "";
                // A stored rule field belongs to this row when its Label equals the index field's
                // Id, and the first match wins. Rows without a match show an empty value and keep
                // an empty Name, and the menu handlers skip such rows when they rebuild
                // rule.Fields.
                foreach (DrareNo.Base.Field f in rule.Fields) {
                    if (field.Id.Equals(f.Label)) {
                        value = f.Value;
                        item.Name = f.Value;
                        break;
                    }
                }
                item.SubItems.Add(value);
                ctlList.Items.Add(item);
            }
        } 

        /// <summary>
        /// Writes a path preview into the second column of each rule row: the target's form of
        /// rule.path, a slash, then the rule name, or "name" when the name is empty. For example, a
        /// rule with path p and name Report shows GetPath(p) + "/Report". Each row Tag is cast to
        /// Config.Rule, so this only applies while the list shows a rule set's rules; any exception
        /// ends the loop and leaves the later rows as they were.
        /// </summary>
        private void CheckRules() {
            try {
                int i = 0;
                String code = "";
                foreach (ListViewItem item in ctlList.Items) {
                    Config.Rule rule = (Config.Rule)item.Tag;
                    // The target turns the stored path into the text shown in the preview.
                    if (!String.IsNullOrEmpty(rule.path)) code = connection.target.GetPath(rule.path);
                    String name = rule.name.Length > 0 ? rule.name : "name";
                    code += "/" + name; 
                    if (i < ctlList.Items.Count) ctlList.Items[i++].SubItems[1].Text = code;
                }
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// Lists the rules of a rule set with the object type name and the raw path. No rows appear
        /// while the target is not ready, because GetName needs the target's object types.
        /// </summary>
        private void EnumRules(Node node) {
            if (node.GetNodeType() != NodeType.RuleSet) return;
            Config.RuleSet ruleSet = (Config.RuleSet)node;
            ctlList.Columns[0].Text = "Type";
            ctlList.Columns[1].Text = "Path";
            ctlList.Items.Clear();
            if (connection.target.IsReady()) {
                foreach (Config.Rule rule in ruleSet.Rules) {
                    ListViewItem item = new ListViewItem(GetName(rule));
                    item.Tag = rule;
                    item.ImageIndex = GetIcon(rule);
                    item.SubItems.Add(rule.path);
                    ctlList.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// Lists the current connection's rule sets, with each Type in the second column. No rows
        /// appear while the target is not ready, just as FillTree adds no rule-set nodes in that
        /// state.
        /// </summary>
        private void EnumRuleSets() {
            ctlList.Columns[0].Text = "Name";
            ctlList.Columns[1].Text = "Filter";
            ctlList.Items.Clear();
            if (connection.target.IsReady()) {
                foreach (Config.RuleSet ruleSet in connection.ruleSets) {
                    ListViewItem item = new ListViewItem(GetName(ruleSet));
                    item.Tag = ruleSet;
                    item.ImageIndex = GetIcon(ruleSet);
                    item.SubItems.Add(ruleSet.Type);
                    ctlList.Items.Add(item);
                }
            }
        }
        
        /// <summary>
        /// Enables the toolbar for the object the user is acting on. With the tree focused, that is
        /// the selected tree node. Otherwise it is the selected list row, except when a rule is
        /// selected in the tree, because that rule's rows are fields and not config objects. index
        /// and count give the position among siblings for the move buttons. For example, the third
        /// of four rules has index 2 and count 4, so Move Up (2 &gt; 0) and Move Down (2 &lt; 3)
        /// are both enabled; the fourth allows only Move Up.
        /// </summary>
        public void UpdateControls() {
            Node node = ctlTree.SelectedNode != null ? (Node)ctlTree.SelectedNode.Tag : null;
            int index = -1;
            int count = 0;
            if (ctlTree.ContainsFocus) {
                if (ctlTree.SelectedNode != null) {
                    index = ctlTree.SelectedNode.Index;
                    // Connection roots have no parent, so count stays 0 for them.
                    if (ctlTree.SelectedNode.Parent != null) count = ctlTree.SelectedNode.Parent.Nodes.Count;
                }
            }
            else {
                // With no row selected, the tree node stays the subject and index stays -1, which
                // disables both move buttons.
                if (ctlList.SelectedItems.Count > 0) {
                    if (node != null && node.GetNodeType() != NodeType.Rule) {
                        node = (Node)ctlList.SelectedItems[0].Tag;
                        index = ctlList.SelectedItems[0].Index;
                        count = ctlList.Items.Count;
                    }
                }
            }
            btnRefresh.Enabled = node != null;
            // Adding a rule set or a rule needs a connected target; this method leaves the
            // Connection menu item as it is, so a new connection can still be added.
            bool isReady = connection != null && connection.target.IsReady();
            btnAddRule.Enabled = node != null && isReady && (node.GetNodeType() == NodeType.RuleSet || node.GetNodeType() == NodeType.Rule);
            btnAddRuleSet.Enabled = node != null && isReady && (node.GetNodeType() == NodeType.Connection || node.GetNodeType() == NodeType.RuleSet || node.GetNodeType() == NodeType.Rule);
            btnCopy.Enabled = node != null;
            btnDelete.Enabled = node != null;
            btnModify.Enabled = node != null;
            btnMoveUp.Enabled = node != null && node.GetNodeType() == NodeType.Rule && index > 0;
            btnMoveDown.Enabled = node != null && node.GetNodeType() == NodeType.Rule && index > -1 && index < count - 1;
            // Type indexing is hidden and disabled while config.FromGarvaren is set.
            sepIndexing.Visible = !config.FromGarvaren;
            sepIndexing.Enabled = !config.FromGarvaren;
            btnIndexing.Visible = !config.FromGarvaren;
            btnIndexing.Enabled = !config.FromGarvaren;
        }

        private int GetIcon(Node node) {
            return GetIcon(node, false);
        }

        /// <summary>
        /// Chooses an imageList1 index: 1 for a rule set; 3, or 4 when selected, for a rule whose
        /// objectType is "Collection"; 5 for other rules; and 0 for anything else, which covers
        /// connections. The selected variant feeds SelectedImageIndex, so a selected collection
        /// shows the open-folder image.
        /// </summary>
        private int GetIcon(Node node, bool selected) {
            if (node.GetNodeType() == NodeType.RuleSet) {
                return 1;
            }
            else if (node.GetNodeType() == NodeType.Rule) {
                Config.Rule rule = (Config.Rule)node;
                if (rule.objectType.Equals("Collection")) return selected ? 4 : 3;
                else return 5;
            }
            else return 0;
        }

        /// <summary>
        /// A connection or a rule set gives its own display name. A rule gives the name of the
        /// object type whose Id equals its objectType, searched in the current connection field's
        /// target, or the raw objectType when no Id matches. Any other node gives an empty string.
        /// </summary>
        private string GetName(Node node) {
            if (node.GetNodeType() == NodeType.Connection) {
                return ((Config.Connection)node).GetDisplayName();
            }
            else  if (node.GetNodeType() == NodeType.RuleSet) {
                return ((Config.RuleSet)node).GetDisplayName();
            }
            else if (node.GetNodeType() == NodeType.Rule) {
                Config.Rule rule = (Config.Rule)node;
                foreach (ObjectType t in connection.target.GetObjectTypes("")) {
                    if (t.Id == rule.objectType) return t.Name;
                }
                return rule.objectType;
            }
            return "";
        }

        /// <summary>
        /// Sets a tree node's text and icons from the config object in its Tag, then rebuilds its
        /// children recursively. A connection gets one child per rule set, but only while its
        /// target is ready; a rule set gets one child per rule; a rule gets none. Because Nodes is
        /// cleared first, callers can also use it to refresh an existing node, as Modify and
        /// btnRefresh_Click do.
        /// </summary>
        private void FillTree(TreeNode treeRoot) {
            Node node = (Node)treeRoot.Tag;
            treeRoot.Tag = node;
            treeRoot.Text = GetName(node);
            treeRoot.ImageIndex = GetIcon(node);
            treeRoot.SelectedImageIndex = GetIcon(node, true);
            treeRoot.Nodes.Clear();
            if (node.GetNodeType() == NodeType.Connection) {
                Config.Connection connection = (Config.Connection)node;
                if (connection.target.IsReady()) {
                    foreach (Config.RuleSet r in connection.ruleSets) {
                        Config.RuleSet ruleSet = r;
                        TreeNode branchNode = new TreeNode();
                        branchNode.Tag = ruleSet;
                        FillTree(branchNode);
                        treeRoot.Nodes.Add(branchNode);
                    }
                }
            }
            if (node.GetNodeType() == NodeType.RuleSet) {
                Config.RuleSet ruleSet = (Config.RuleSet)node;
                foreach (Config.Rule r in ruleSet.Rules) {
                    TreeNode leafNode = new TreeNode();
                    leafNode.Tag = r;
                    FillTree(leafNode);
                    treeRoot.Nodes.Add(leafNode);
                }
            }
        }

        /// <summary>
        /// Swaps the child at index with the one after it by removing it and inserting it one place
        /// later; for example, children A, B, C with index 0 become B, A, C. lockTree stays set
        /// meanwhile, so any AfterSelect raised while the node is detached returns at once.
        /// </summary>
        private void SwapTreeNode(TreeNode root, int index) {
            lockTree = true;
            TreeNode newNode = root.Nodes[index];
            root.Nodes.RemoveAt(index++);
            root.Nodes.Insert(index, newNode);
            lockTree = false;
        }

        /// <summary>
        /// Performs the same neighbour swap on list rows; no lock is needed, because list events
        /// only call UpdateControls.
        /// </summary>
        private void SwapListItem(int index) {
            ListViewItem newItem = ctlList.Items[index];
            ctlList.Items.RemoveAt(index++);
            ctlList.Items.Insert(index, newItem);
        }

        /// <summary>
        /// Opens the property dialog for the object in focus and refreshes its display only when
        /// the dialog returns OK. With the tree focused, it edits the selected node. Otherwise it
        /// edits the selected row of a connection's or rule set's list and finds the matching tree
        /// child through the row index. Field rows of a rule are edited through the context menu
        /// instead, so the list branch skips rules.
        /// </summary>
        private void Modify() {
            if (ctlTree.SelectedNode == null) return;
            Node node = (Node)ctlTree.SelectedNode.Tag;
            if (ctlTree.ContainsFocus) {
                TreeNode rootNode = ctlTree.SelectedNode;
                if (node.GetNodeType() == NodeType.Connection) {
                    DlgConnection dlg = new DlgConnection();
                    dlg.Init(config, (Config.Connection)node);
                    if (dlg.ShowDialog() != DialogResult.OK) return;
                    // A connection node is rebuilt with its whole subtree and the list is
                    // re-enumerated, unlike rule sets and rules, which are only relabelled.
                    FillTree(rootNode);
                    EnumRuleSets();
                }
                if (node.GetNodeType() == NodeType.RuleSet) {
                    DlgRuleSet dlg = new DlgRuleSet();
                    dlg.Init(config, (Config.RuleSet)node);
                    if (dlg.ShowDialog() != DialogResult.OK) return;
                    rootNode.Text = GetName(node);
                    rootNode.ImageIndex = GetIcon(node);
                    rootNode.SelectedImageIndex = GetIcon(node, true);
                    EnumRules(node);
                    // EnumRules refills the rows with raw paths, so CheckRules runs again to
                    // restore the previews.
                    CheckRules();
                }
                if (node.GetNodeType() == NodeType.Rule) {
                    DlgRule dlg = new DlgRule();
                    dlg.Init(config, connection, (Config.Rule)node);
                    if (dlg.ShowDialog() != DialogResult.OK) return;
                    rootNode.Text = GetName(node);
                    rootNode.ImageIndex = GetIcon(node);
                    rootNode.SelectedImageIndex = GetIcon(node, true);
                    // The field list is rebuilt from the edited rule.
                    EnumFields(node);
                }
            }
            else {
                if (node.GetNodeType() != NodeType.Rule) {
                    if (ctlList.SelectedItems.Count > 0) {
                        node = (Node)ctlList.SelectedItems[0].Tag;
                        int index = ctlList.SelectedItems[0].Index;
                        // Rows and tree children share the same order, so the row index also
                        // selects the tree child.
                        TreeNode branchNode = ctlTree.SelectedNode.Nodes[index];
                        if (node.GetNodeType() == NodeType.RuleSet) {
                            Config.RuleSet ruleSet = (Config.RuleSet)node;
                            DlgRuleSet dlg = new DlgRuleSet();
                            dlg.Init(config, ruleSet);
                            if (dlg.ShowDialog() != DialogResult.OK) return;
                            ListViewItem item = ctlList.Items[index];
                            item.Tag = node;
                            item.Text = GetName(node);
                            item.ImageIndex = GetIcon(node);
                            item.SubItems[1].Text = ruleSet.Type;
                            branchNode.Text = GetName(node);
                            branchNode.ImageIndex = GetIcon(node);
                            branchNode.SelectedImageIndex = GetIcon(node, true);
                        }
                        if (node.GetNodeType() == NodeType.Rule) {
                            Config.Rule rule = (Config.Rule)node;
                            DlgRule dlg = new DlgRule();
                            dlg.Init(config, connection, rule);
                            if (dlg.ShowDialog() != DialogResult.OK) return;
                            ListViewItem item = ctlList.Items[index];
                            item.Tag = node;
                            item.Text = GetName(node);
                            item.ImageIndex = GetIcon(node);
                            branchNode.Text = GetName(node);
                            branchNode.ImageIndex = GetIcon(node);
                            branchNode.SelectedImageIndex = GetIcon(node, true);
                            CheckRules();
                        }
                    }
                }
            }
            UpdateControls();
        }

        private void ctlTree_Enter(object sender, EventArgs e) {
            UpdateControls();
        }

        /// <summary>
        /// Sets connection to the one owning the newly selected node, then fills the list for its
        /// type: rule sets for a connection, rules with path previews for a rule set, and index
        /// fields for a rule. Connections are the tree roots, so a rule set reaches its connection
        /// through Parent and a rule through Parent.Parent. The null checks return before the list
        /// is filled.
        /// </summary>
        private void ctlTree_AfterSelect(object sender, TreeViewEventArgs e) {
            if (lockTree) return;
            Node node = (Node)e.Node.Tag;
            if (node.GetNodeType() == NodeType.Connection) {
                connection = (Config.Connection)node;
                EnumRuleSets();
            }
            else if (node.GetNodeType() == NodeType.RuleSet) {
                if (e.Node.Parent == null) return;
                connection = (Config.Connection)e.Node.Parent.Tag;
                EnumRules(node);
                CheckRules();
            }
            else {
                // The remaining case is a rule, two levels below its connection.
                if (e.Node.Parent.Parent == null) return;
                connection = (Config.Connection)e.Node.Parent.Parent.Tag;
                EnumFields(node);
            }
            UpdateControls();
        }

        private void ctlTree_MouseDoubleClick(object sender, MouseEventArgs e) {
            Modify();
        }
        
        private void ctlList_MouseDoubleClick(object sender, MouseEventArgs e) {
            Modify();
        }

        private void ctlList_SelectedIndexChanged(object sender, EventArgs e) {
            UpdateControls();
        }

        private void ctlList_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e) {
            UpdateControls();
        }

        /// <summary>
        /// On a right-click over the field rows of a rule, rebuilds the context menu from scratch:
        /// Open..., a separator, a plain "name" entry tagged 0, one "Type.Field" entry tagged 1 for
        /// each field of every configured type, another separator, and Clear.... The tag tells
        /// menuItem_Click whether to store the text as it is or wrap it as a fields lookup.
        /// </summary>
        private void ctlList_MouseUp(object sender, MouseEventArgs e) {
            if (e.Button != MouseButtons.Right) return;
            if (ctlTree.SelectedNode == null) return;
            Node node = (Node)ctlTree.SelectedNode.Tag;
            if (node == null) return;
            if (node.GetNodeType() != NodeType.Rule) return;
            try {
                // The mouse point is already in ctlList client coordinates, which is what
                // Show(ctlList, p) expects.
                Point p = new Point(e.X, e.Y);
                contextMenu.MenuItems.Clear();
                MenuItem item = new MenuItem("Open...", new EventHandler(menuItem_Open));
                contextMenu.MenuItems.Add(item);
                item = new MenuItem("-");
                contextMenu.MenuItems.Add(item);
                item = new MenuItem("name");
                item.Tag = 0;
                item.Enabled = true;
                contextMenu.MenuItems.Add(item);
                item.Click += new EventHandler(this.menuItem_Click);
                foreach (DrareNo.Base.Type t in config.Types) {
                    foreach (DrareNo.Base.Field field in t.Fields) {
                        item = new MenuItem(t.Name + "." + field.Label);
                        item.Tag = 1;
                        item.Enabled = true;
                        contextMenu.MenuItems.Add(item);
                        item.Click += new EventHandler(this.menuItem_Click);
                    }
                }
                item = new MenuItem("-");
                contextMenu.MenuItems.Add(item);
                item = new MenuItem("Clear...", new EventHandler(menuItem_Clear));
                contextMenu.MenuItems.Add(item);
                contextMenu.Show(ctlList, p);
            }
            catch (Exception) {
            }
        }
        /// <summary>
        /// Edits the selected row's value in DlgScripting, starting from the value stored in the
        /// row's Name. On OK it writes the result to the row and rebuilds rule.Fields from all
        /// rows. Each row with a non-empty Name becomes a Field whose Label is the field ID from
        /// the row's Tag, so rows left empty have no entry at all.
        /// </summary>
        private void menuItem_Open(object sender, EventArgs e) {
            Node node = (Node)ctlTree.SelectedNode.Tag;
            if (node.GetNodeType() != NodeType.Rule) return;
            try {
                if (ctlList.SelectedItems.Count < 1) return;
                int i = ctlList.SelectedItems[0].Index;
                String v = ctlList.SelectedItems[0].Name;
                DlgScripting dlg = new DlgScripting();
                dlg.Init(config, v);
                if (dlg.ShowDialog() == DialogResult.OK) {
                    ctlList.Items[i].Name = dlg.Value;
                    ctlList.Items[i].SubItems[1].Text = dlg.Value;
                    Config.Rule rule = (Config.Rule)node;
                    rule.Fields.Clear();
                    foreach (ListViewItem item in ctlList.Items) {
                        String l = (String)item.Tag;
                        v = item.Name;
                        if (v.Length > 0) rule.Fields.Add(new DrareNo.Base.Field(l, v));
                    }
                }
            }
            catch (Exception) {
            }
        }
        /// <summary>
        /// Empties the selected row's value and rebuilds rule.Fields as menuItem_Open does, which
        /// removes that field's entry from the rule.
        /// </summary>
        private void menuItem_Clear(object sender, EventArgs e) {
            Node node = (Node)ctlTree.SelectedNode.Tag;
            if (node.GetNodeType() != NodeType.Rule) return;
            try {
                if (ctlList.SelectedItems.Count < 1) return;
                int i = ctlList.SelectedItems[0].Index;
                ctlList.Items[i].Name = "";
                ctlList.Items[i].SubItems[1].Text = "";
                Config.Rule rule = (Config.Rule)node;
                rule.Fields.Clear();
                foreach (ListViewItem item in ctlList.Items) {
                    String l = (String)item.Tag;
                    String v = item.Name;
                    if (v.Length > 0) rule.Fields.Add(new DrareNo.Base.Field(l, v));
                }
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// Stores the clicked entry as the selected row's value. The "name" entry (tag 0) is stored
        /// as it is, and a type field (tag 1) becomes a lookup expression; for example, clicking
        /// Invoice.Number stores fields["Invoice.Number"]. rule.Fields is then rebuilt from all
        /// rows as in menuItem_Open.
        /// </summary>
        private void menuItem_Click(object sender, EventArgs e) {
            Node node = (Node)ctlTree.SelectedNode.Tag;
            if (node.GetNodeType() != NodeType.Rule) return;
            try {
                if (ctlList.SelectedItems.Count < 1) return;
                int i = ctlList.SelectedItems[0].Index;
                MenuItem item = (MenuItem)sender;
                String code = item.Text;
                if ((int)item.Tag > 0) {
                    code = "fields[\"" + item.Text + "\"]";
                }
                ctlList.Items[i].Name = code;
                ctlList.Items[i].SubItems[1].Text = code;
                Config.Rule rule = (Config.Rule)node;
                rule.Fields.Clear();
                foreach (ListViewItem ix in ctlList.Items) {
                    String l = (String)ix.Tag;
                    String v = ix.Name;
                    if (v.Length > 0) rule.Fields.Add(new DrareNo.Base.Field(l, v));
                }
                contextMenu.Dispose();
            }
            catch (Exception) {
            }
        }
        
        /// <summary>
        /// Follows the same steps as AddConnection.
        /// </summary>
        private void btnConnect_Click(object sender, EventArgs e) {
            try {
                Config.Connection connection = new Config.Connection(config);
                DlgConnection dlg = new DlgConnection();
                dlg.Init(config, connection);
                if (dlg.ShowDialog() != DialogResult.OK) return;
                config.Connections.Add(connection);
                TreeNode rootNode = new TreeNode();
                rootNode.Tag = connection;
                FillTree(rootNode);
                ctlTree.Nodes.Add(rootNode);
                ctlTree.SelectedNode = rootNode;
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// Reconnects the current connection's target with its stored username and password,
        /// disconnecting first if a session is live. It then rebuilds the selected node's subtree
        /// and re-runs the selection handler so the list matches the new session. An exception from
        /// connecting jumps to the catch before the tree is rebuilt.
        /// </summary>
        private void btnRefresh_Click(object sender, EventArgs e) {
            if (connection.target.IsReady()) connection.target.Disconnect();
            try {
                connection.target.SetParameter("username", connection.username);
                connection.target.SetParameter("password", connection.password);
                connection.target.Connect();
                FillTree(ctlTree.SelectedNode);
                ctlTree_AfterSelect(ctlTree, new TreeViewEventArgs(ctlTree.SelectedNode));
                UpdateControls();
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// Wired to the second Add button. At a connection it adds a rule set and at a rule set a
        /// rule; at a rule it does nothing. The model changes only after the dialog returns OK.
        /// </summary>
        private void btnAdd_Click(object sender, EventArgs e) {
            try {
                Node node = (Node)ctlTree.SelectedNode.Tag;
                if (node.GetNodeType() == NodeType.Connection) {
                    Config.RuleSet ruleSet = new Config.RuleSet();
                    DlgRuleSet dlg = new DlgRuleSet();
                    dlg.Init(config, ruleSet);
                    if (dlg.ShowDialog() != DialogResult.OK) return;
                    // connection is the selected connection here, because AfterSelect set it when
                    // this node was selected.
                    connection.ruleSets.Add(ruleSet);
                    TreeNode rootNode = new TreeNode();
                    rootNode.Tag = ruleSet;
                    FillTree(rootNode);
                    ctlTree.SelectedNode.Nodes.Add(rootNode);
                    EnumRuleSets();
                }
                else if (node.GetNodeType() == NodeType.RuleSet) {
                    Config.RuleSet ruleSet = (Config.RuleSet)node;
                    Config.Rule rule = new Config.Rule();
                    DlgRule dlg = new DlgRule();
                    dlg.Init(config, connection, rule);
                    if (dlg.ShowDialog() != DialogResult.OK) return;
                    ruleSet.Rules.Add(rule);
                    TreeNode rootNode = new TreeNode();
                    rootNode.Tag = rule;
                    FillTree(rootNode);
                    ctlTree.SelectedNode.Nodes.Add(rootNode);
                    EnumRules(node);
                    CheckRules();
                }
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// Creates a connection bound to config and lets DlgConnection fill it. Only on OK is it
        /// appended to config.Connections and added as a new tree root. Selecting that root then
        /// fires AfterSelect, which makes it the current connection.
        /// </summary>
        private void AddConnection() {
            try {
                Config.Connection connection = new Config.Connection(config);
                DlgConnection dlg = new DlgConnection();
                dlg.Init(config, connection);
                if (dlg.ShowDialog() != DialogResult.OK) return;
                config.Connections.Add(connection);
                TreeNode rootNode = new TreeNode();
                rootNode.Tag = connection;
                FillTree(rootNode);
                ctlTree.Nodes.Add(rootNode);
                ctlTree.SelectedNode = rootNode;
            }
            catch (Exception) {
            }
        }

        private void btnAddConnection_Click(object sender, EventArgs e) {
            AddConnection();
        }

        /// <summary>
        /// Walks up from the selected node to its connection node, so the command works whether a
        /// connection, rule set or rule is selected. After DlgRuleSet returns OK, it adds the new
        /// set to the connection field's list and to the tree, then selects the set so its rules
        /// are listed.
        /// </summary>
        private void AddRuleSet() {
            try {
                TreeNode rootNode = ctlTree.SelectedNode;
                Node node = (Node)rootNode.Tag;
                if (node.GetNodeType() == NodeType.Rule) {
                    rootNode = rootNode.Parent;
                    node = (Node)rootNode.Tag;
                }
                if (node.GetNodeType() == NodeType.RuleSet) {
                    rootNode = rootNode.Parent;
                    node = (Node)rootNode.Tag;
                }
                if (node.GetNodeType() == NodeType.Connection) {
                    Config.RuleSet ruleSet = new Config.RuleSet();
                    DlgRuleSet dlg = new DlgRuleSet();
                    dlg.Init(config, ruleSet);
                    if (dlg.ShowDialog() != DialogResult.OK) return;
                    connection.ruleSets.Add(ruleSet);
                    TreeNode branchNode = new TreeNode();
                    branchNode.Tag = ruleSet;
                    FillTree(branchNode);
                    rootNode.Nodes.Add(branchNode);
                    ctlTree.SelectedNode = branchNode;
                }
            }
            catch (Exception) {
            }
        }

        private void btnAddRuleSet_Click(object sender, EventArgs e) {
            AddRuleSet();
        }

        /// <summary>
        /// Climbs parents while the node type compares greater than RuleSet, which moves from a
        /// rule to its rule set and stays put on a rule set. The cast that follows needs a rule
        /// set, and UpdateControls enables Add Rule only when a rule set or rule is selected. The
        /// rule is added to the model, the tree and the selection only after DlgRule returns OK.
        /// </summary>
        private void AddRule() {
            try {
                TreeNode rootNode = ctlTree.SelectedNode;
                Node node = (Node)rootNode.Tag;
                while (node.GetNodeType() > NodeType.RuleSet) {
                    rootNode = rootNode.Parent;
                    node = (Node)rootNode.Tag;
                }
                Config.RuleSet ruleSet = (Config.RuleSet)node;
                Config.Rule rule = new Config.Rule();
                DlgRule dlg = new DlgRule();
                dlg.Init(config, connection, rule);
                if (dlg.ShowDialog() != DialogResult.OK) return;
                ruleSet.Rules.Add(rule);
                TreeNode branchNode = new TreeNode();
                branchNode.Tag = rule;
                FillTree(branchNode);
                rootNode.Nodes.Add(branchNode);
                ctlTree.SelectedNode = branchNode;
            }
            catch (Exception) {
            }
        }

        private void btnAddRule_Click(object sender, EventArgs e) {
            AddRule();
        }

        /// <summary>
        /// The main part of the Add split button chooses what to add from context: a connection
        /// when nothing is selected, a rule set when a connection is selected, and a rule
        /// otherwise. Apart from the first case, it does nothing unless the current connection's
        /// target is ready.
        /// </summary>
        private void btnAdd_ButtonClick(object sender, EventArgs e) {
            try {
                if (ctlTree.SelectedNode == null) {
                    AddConnection();
                    return;
                }
                bool isReady = connection != null && connection.target.IsReady();
                if (!isReady) return;
                Node node = (Node)ctlTree.SelectedNode.Tag;
                if (node.GetNodeType() == NodeType.Connection) {
                    AddRuleSet();
                }
                else {
                    AddRule();
                }
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// Removes the focused object from the config and the view at the same index. With the tree
        /// focused, that object is the selected node among its siblings. With the list focused, it
        /// is the selected row: a rule set of the selected connection or a rule of the selected
        /// rule set. Nothing is deleted from the list while a rule is selected in the tree, because
        /// its rows are fields.
        /// </summary>
        private void btnDelete_Click(object sender, EventArgs e) {
            try {
                Node node = (Node)ctlTree.SelectedNode.Tag;
                if (ctlTree.ContainsFocus) {
                    int index = ctlTree.SelectedNode.Index;
                    if (node.GetNodeType() == NodeType.Connection) {
                        // A root's index equals its position in config.Connections, because Init,
                        // AddConnection and copying all append to both in the same order.
                        config.Connections.RemoveAt(index);
                        ctlTree.Nodes.RemoveAt(index);
                    }
                    else if (node.GetNodeType() == NodeType.RuleSet) {
                        connection.ruleSets.RemoveAt(index);
                        ctlTree.SelectedNode.Parent.Nodes.RemoveAt(index);
                    }
                    else {
                        Config.RuleSet ruleSet = (Config.RuleSet)ctlTree.SelectedNode.Parent.Tag;
                        ruleSet.Rules.RemoveAt(index);
                        ctlTree.SelectedNode.Parent.Nodes.RemoveAt(index);
                    }
                }
                else {
                    if (ctlList.SelectedItems.Count < 1) return;
                    int index = ctlList.SelectedItems[0].Index;
                    if (node.GetNodeType() == NodeType.Connection) {
                        connection.ruleSets.RemoveAt(index);
                        ctlTree.SelectedNode.Nodes.RemoveAt(index);
                        ctlList.Items.RemoveAt(index);
                    }
                    else if (node.GetNodeType() == NodeType.RuleSet) {
                        Config.RuleSet ruleSet = (Config.RuleSet)node;
                        ruleSet.Rules.RemoveAt(index);
                        ctlTree.SelectedNode.Nodes.RemoveAt(index);
                        ctlList.Items.RemoveAt(index);
                    }
                }
                // When the last connection is gone, the list is cleared and the buttons are
                // updated.
                if (ctlTree.Nodes.Count < 1) {
                    ctlList.Items.Clear();
                    UpdateControls();
                }
            }
            catch (Exception) {
            }
        }

        private void btnModify_Click(object sender, EventArgs e) {
            Modify();
        }

        /// <summary>
        /// Duplicates the focused object with the copy constructors and appends the copy at the end
        /// of the same parent, in both the config and the tree, and also in the list when the copy
        /// was made from a row. A copied connection gets a new root node with its label and icon
        /// set directly, while rule-set and rule copies get full nodes from FillTree.
        /// </summary>
        private void btnCopy_Click(object sender, EventArgs e) {
            try {
                Node node = (Node)ctlTree.SelectedNode.Tag;
                if (ctlTree.ContainsFocus) {
                    if (node.GetNodeType() == NodeType.Connection) {
                        Config.Connection connection = new Config.Connection(config, (Config.Connection)node);
                        config.Connections.Add(connection);
                        TreeNode rootNode = new TreeNode(GetName(connection));
                        rootNode.ImageIndex = GetIcon(connection);
                        rootNode.Tag = connection;
                        ctlTree.Nodes.Add(rootNode);
                    }
                    else if (node.GetNodeType() == NodeType.RuleSet) {
                        Config.RuleSet ruleSet = new Config.RuleSet((Config.RuleSet)node);
                        // With a rule set selected in the tree, connection is its owner, so the
                        // copy joins the same connection.
                        connection.ruleSets.Add(ruleSet);
                        TreeNode rootNode = new TreeNode();
                        rootNode.Tag = ruleSet;
                        FillTree(rootNode);
                        ctlTree.SelectedNode.Parent.Nodes.Add(rootNode);
                    }
                    else if (node.GetNodeType() == NodeType.Rule) {
                        Config.RuleSet ruleSet = (Config.RuleSet)ctlTree.SelectedNode.Parent.Tag;
                        Config.Rule rule = new Config.Rule((Config.Rule)node);
                        ruleSet.Rules.Add(rule);
                        TreeNode rootNode = new TreeNode();
                        rootNode.Tag = rule;
                        FillTree(rootNode);
                        ctlTree.SelectedNode.Parent.Nodes.Add(rootNode);
                    }
                }
                else {
                    if (ctlList.SelectedItems.Count < 1) return;
                    int index = ctlList.SelectedItems[0].Index;
                    if (node.GetNodeType() == NodeType.Connection) {
                        node = (Node)ctlList.Items[index].Tag;
                        Config.RuleSet ruleSet = new Config.RuleSet((Config.RuleSet)node);
                        connection.ruleSets.Add(ruleSet);
                        TreeNode rootNode = new TreeNode();
                        rootNode.Tag = ruleSet;
                        FillTree(rootNode);
                        ctlTree.SelectedNode.Nodes.Add(rootNode);
                        ListViewItem item = new ListViewItem(GetName(ruleSet));
                        item.Tag = ruleSet;
                        item.ImageIndex = GetIcon(ruleSet);
                        item.SubItems.Add(ruleSet.Type);
                        ctlList.Items.Add(item);
                    }
                    else if (node.GetNodeType() == NodeType.RuleSet) {
                        Config.RuleSet ruleSet = (Config.RuleSet)node;
                        node = (Node)ctlList.Items[index].Tag;
                        Config.Rule rule = new Config.Rule((Config.Rule)node);
                        ruleSet.Rules.Add(rule);
                        TreeNode rootNode = new TreeNode();
                        rootNode.Tag = rule;
                        FillTree(rootNode);
                        ctlTree.SelectedNode.Nodes.Add(rootNode);
                        ListViewItem item = new ListViewItem(GetName(rule));
                        item.Tag = rule;
                        item.ImageIndex = GetIcon(rule);
                        item.SubItems.Add(rule.path);
                        ctlList.Items.Add(item);
                        CheckRules();
                    }
                }
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// Moves a rule up one place within its rule set. It acts on the selected tree rule when
        /// the tree has focus, or on the selected row when a rule set's rules are listed. The
        /// config list, the tree children and, in the list case, the rows are swapped at the same
        /// pair of indices. In the tree case, the moved node is reselected under lockTree so
        /// AfterSelect does not rebuild the list.
        /// </summary>
        private void btnMoveUp_Click(object sender, EventArgs e) {
            try {
                Node node = (Node)ctlTree.SelectedNode.Tag;
                TreeNode root = null;
                int index = -1;
                if (ctlTree.ContainsFocus) {
                    if (node.GetNodeType() == NodeType.Rule) {
                        index = ctlTree.SelectedNode.Index;
                        root = ctlTree.SelectedNode.Parent;
                    }
                }
                else {
                    if (node.GetNodeType() == NodeType.RuleSet) {
                        index = ctlList.SelectedItems[0].Index;
                        root = ctlTree.SelectedNode;
                    }
                }
                if (root != null) {
                    Config.RuleSet ruleSet = (Config.RuleSet)root.Tag;
                    // Reversing a two-element range swaps the neighbours; for index 2, Rules[1]
                    // and Rules[2] change places. index must be at least 1, which UpdateControls
                    // ensures by disabling the button at the top.
                    ruleSet.Rules.Reverse(index - 1, 2);
                    SwapTreeNode(root, index - 1);
                    if (node.GetNodeType() == NodeType.RuleSet) {
                        SwapListItem(index - 1);
                    }
                    if (ctlTree.ContainsFocus) {
                        lockTree = true;
                        ctlTree.SelectedNode = root.Nodes[index - 1];
                        lockTree = false;
                    }
                    UpdateControls();
                }
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// Mirrors btnMoveUp_Click by swapping positions index and index + 1, so index must be
        /// below the last position, and reselects the moved node at index + 1.
        /// </summary>
        private void btnMoveDown_Click(object sender, EventArgs e) {
            try {
                Node node = (Node)ctlTree.SelectedNode.Tag;
                TreeNode root = null;
                int index = -1;
                if (ctlTree.ContainsFocus) {
                    if (node.GetNodeType() == NodeType.Rule) {
                        index = ctlTree.SelectedNode.Index;
                        root = ctlTree.SelectedNode.Parent;
                    }
                }
                else {
                    if (node.GetNodeType() == NodeType.RuleSet) {
                        index = ctlList.SelectedItems[0].Index;
                        root = ctlTree.SelectedNode;
                    }
                }
                if (root != null) {
                    Config.RuleSet ruleSet = (Config.RuleSet)root.Tag;
                    // For index 1, this swaps Rules[1] and Rules[2]; SwapTreeNode and SwapListItem
                    // use the same pair.
                    ruleSet.Rules.Reverse(index, 2);
                    SwapTreeNode(root, index);
                    if (node.GetNodeType() == NodeType.RuleSet) {
                        SwapListItem(index);
                    }
                    if (ctlTree.ContainsFocus) {
                        lockTree = true;
                        ctlTree.SelectedNode = root.Nodes[index + 1];
                        lockTree = false;
                    }
                    UpdateControls();
                }
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// Saves the edited config before closing with OK. Cancel only closes the form and writes
        /// nothing, but edits already made stay in the in-memory config objects, because every
        /// change was applied to them directly.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e) {
            config.WriteConfig();
            DialogResult = DialogResult.OK;
            Dispose();
        }

        /// <summary>
        /// Opens DlgTypes on the same config and ignores its result; the field context menu reads
        /// config.Types again each time it opens.
        /// </summary>
        private void btnIndexing_Click(object sender, EventArgs e) {
            DlgTypes dlg = new DlgTypes();
            dlg.Init(config);
            dlg.ShowDialog();
        }
    }
}
