/*
 * Lets the user edit a configuration as a tree of connections, their rule sets and rules, with a
 * list pane showing the children or fields of the selected tree node. Init builds the tree from
 * the Config. Selecting a node sets the shared _connection field and refills the list through
 * EnumRuleSets, EnumRules or EnumFields, after which UpdateControls enables the toolbar buttons.
 * Toolbar handlers and Modify act on the tree node when the tree has focus, and otherwise on the
 * selected list row. They change the Config collections, tree children and list rows together, so
 * their positions must stay aligned. Right-clicking a field offers a context menu whose handlers
 * rebuild the rule's fields from the list rows, and OK writes the configuration out.
 */
using DrareNo.Base;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DrareNo.TorroVan
{
    internal partial class DlgSetup : Form
    {
        /// <summary>
        /// Configuration handed to Init; it supplies the connections and types, and it is the
        /// object written out when OK is pressed.
        /// </summary>
        private Config _config;
        /// <summary>
        /// While true, ctlTree_AfterSelect returns at once, so selection changes caused by swapping
        /// or reselecting nodes neither refill the list nor reset _connection.
        /// </summary>
        private bool _lockTree;
        /// <summary>
        /// Connection of the currently selected tree branch, set in ctlTree_AfterSelect from the
        /// node itself, its parent or its grandparent. Most list, add, delete, copy and icon
        /// lookups read it, so it stays null until a node has been selected.
        /// </summary>
        private Config.Connection _connection;

        // ================================================================================

        public DlgSetup()
        {
            InitializeComponent();
            _lockTree = false;
        }

        // ================================================================================

        public void Init(Config config)
        {
            // Init must run before the dialog is shown, because every handler reads _config.
            this._config = config;
            foreach (Config.Connection connection in config.Connections)
            {
                // Each connection becomes a root node, so a root's index equals its position in
                // config.Connections. FillTree sets the text and icons, and it adds rule set
                // children only if the connection is already connected.
                var treeItem = new TreeNode() { Tag = connection };
                FillTree(treeItem);
                ctlTree.Nodes.Add(treeItem);
            }
            // Both columns are created once here. The Enum methods later only rename the headers,
            // so the list always has a first and a second column that the other methods write
            // into. A width of -2 asks the ListView to size the column automatically.
            ctlList.Columns.Add(GlobalResources.Name, 150, HorizontalAlignment.Center);
            ctlList.Columns.Add(GlobalResources.Filter, -2, HorizontalAlignment.Left);
            // No node is selected yet, so every button that depends on a selected node starts out
            // disabled.
            UpdateControls();
        }

        // ================================================================================
        /// <summary>
        /// List the fields of a rule
        /// </summary>
        /// 
        private void EnumFields(Base.Node node)
        {
            // Only rule nodes have fields; for any other node the list is left as it is.
            if (node.GetNodeType() != NodeType.Rule)
                return;
            ctlList.Columns[0].Text = GlobalResources.Label;
            ctlList.Columns[1].Text = GlobalResources.Value;
            ctlList.Items.Clear();
            Config.Rule rule = (Config.Rule)node;
            // Rules whose object type starts with ":job:" list their stored fields as they are.
            // Each row keeps the field label in Tag and the raw value in Name, and the context
            // menu handlers read both back when they rebuild rule.Fields.
            if (rule.ObjectType.StartsWith(":job:"))
            {
                foreach (Field field in rule.Fields)
                {
                    var item = new ListViewItem(field.Label) { ImageIndex = 7, Tag = field.Label, Name = field.Value };
                    item.SubItems.Add(field.Value);
                    ctlList.Items.Add(item);
                }
                return;
            }
            // Rules with the ":sib:" prefix use the same row layout as job rules.
            if (rule.ObjectType.StartsWith(":sib:"))
            {
                foreach (Field field in rule.Fields)
                {
                    var item = new ListViewItem(field.Label) { ImageIndex = 7, Tag = field.Label, Name = field.Value };
                    item.SubItems.Add(field.Value);
                    ctlList.Items.Add(item);
                }
                return;
            }
            // Other rules list every index field of their object type as reported by _connection,
            // not only the fields the rule already stores. A field without a stored value shows an
            // empty second column and keeps the default empty Name, so it is left out when the
            // fields are rebuilt.
            var indexFields = _connection.GetIndexFields(rule.ObjectType);
            foreach (IndexField indexField in indexFields)
            {
                string name = indexField.Name;
                // Required fields get a trailing asterisk and icon 8 (field_special); others get
                // icon 7. For example, a required field "Date" is shown as "Date*".
                if (indexField.Required)
                    name += "*";
                // Tag holds the index field id. The id is matched against stored field labels
                // below, and it becomes the key when rule.Fields is rebuilt.
                var item = new ListViewItem(name) { ImageIndex = indexField.Required ? 8 : 7, Tag = indexField.Id };
                string value = "";
                foreach (Field field in rule.Fields)
                {
                    // The first stored field whose label equals the id supplies the value; any
                    // later duplicate label is ignored.
                    if (indexField.Id.Equals(field.Label))
                    {
                        value = field.Value;
                        item.Name = field.Value;
                        break;
                    }
                }
                item.SubItems.Add(value);
                ctlList.Items.Add(item);
            }
        }

        // ================================================================================

        private void CheckRules(Config.RuleSet ruleSet)
        {
            // Writes the second column of each rule row: the name for job and sib rules, or a
            // built path for other rules. It relies on the rows being in the same order as the
            // rule set's rules, and it logs any exception from the connection instead of letting
            // it escape.
            try
            {
                int index = 0;
                string path = "";
                foreach (ListViewItem item in ctlList.Items)
                {
                    // Stops at the first row whose Tag is not a rule. This happens when the list
                    // shows fields, whose Tags are strings, and those rows stay unchanged.
                    if (!(item.Tag is Config.Rule))
                        break;
                    Config.Rule rule = (Config.Rule)item.Tag;
                    // A rule with an empty name is shown with the literal text "name".
                    string name = rule.Name.Length > 0 ? rule.Name : "name";
                    if (rule.ObjectType.StartsWith(":job:") || rule.ObjectType.StartsWith(":sib:"))
                    {
                        // The bounds check keeps the write inside the list. Since index grows by
                        // one per written row, it matches the current item's row position.
                        if (index < ctlList.Items.Count)
                            ctlList.Items[index++].SubItems[1].Text = name;
                    }
                    else
                    {
                        // The path variable carries over from row to row, and only a non-empty
                        // rule Path replaces it with the connection's resolved path. For example,
                        // rule r1 whose Path resolves to "/A" shows "/A/r1". A following rule r2
                        // with an empty Path then shows "/A/r1/r2".
                        if (!string.IsNullOrEmpty(rule.Path))
                            path = _connection.GetPath(rule.Path);
                        path = path + "/" + name;
                        if (index < ctlList.Items.Count)
                            ctlList.Items[index++].SubItems[1].Text = path;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
        }

        // ================================================================================
        /// <summary>
        /// List the rules of a rule set
        /// </summary>
        /// 
        private void EnumRules(Base.Node node)
        {
            // Fills the list with the rules of a rule set. Callers then run CheckRules to replace
            // the raw paths in the second column.
            if (node.GetNodeType() != NodeType.RuleSet)
                return;
            Config.RuleSet rule = (Config.RuleSet)node;
            ctlList.Columns[0].Text = GlobalResources.Type;
            ctlList.Columns[1].Text = GlobalResources.Path;
            ctlList.Items.Clear();
            // Rules are listed only while the connection is connected, because GetName and GetIcon
            // query it for job names and object types. Otherwise the list stays empty under the
            // new headers.
            if (_connection.IsConnected())
            {
                foreach (Config.Rule item in rule.Rules)
                {
                    var listItem = new ListViewItem(GetName(item))
                    {
                        Tag = item,
                        ImageIndex = GetIcon(item)
                    };
                    // The raw Path goes in first; CheckRules rewrites this column afterwards.
                    listItem.SubItems.Add(item.Path);
                    ctlList.Items.Add(listItem);
                }
            }
        }

        // ================================================================================
        /// <summary>
        /// List the rule sets of a connection
        /// </summary>
        /// 
        private void EnumRuleSets()
        {
            ctlList.Columns[0].Text = GlobalResources.Name;
            ctlList.Columns[1].Text = GlobalResources.Filter;
            ctlList.Items.Clear();
            // Rule sets are listed only while the connection is connected, just as FillTree adds
            // them to the tree only then.
            if (_connection.IsConnected())
            {
                foreach (Config.RuleSet item in _connection.RuleSets)
                {
                    var listItem = new ListViewItem(GetName(item))
                    {
                        Tag = item,
                        ImageIndex = GetIcon(item)
                    };
                    // The second column, headed Filter, shows the rule set's Type.
                    listItem.SubItems.Add(item.Type);
                    ctlList.Items.Add(listItem);
                }
            }
        }

        // ================================================================================
        /// <summary>
        /// Enable or disable all buttons
        /// </summary>
        /// 
        public void UpdateControls()
        {
            // The node the buttons act on is the selected tree node. When the tree lacks focus, it
            // is instead the selected list row, unless the tree node is a rule. index and siblings
            // give that node's position for the move buttons, and with nothing positioned, index
            // stays -1.
            Base.Node node = (Base.Node)ctlTree.SelectedNode?.Tag;
            int index = -1;
            int siblings = 0;
            if (ctlTree.ContainsFocus)
            {
                if (ctlTree.SelectedNode != null)
                {
                    index = ctlTree.SelectedNode.Index;
                    // Root connection nodes have no parent, so siblings stays 0 for them.
                    if (ctlTree.SelectedNode.Parent != null)
                        siblings = ctlTree.SelectedNode.Parent.Nodes.Count;
                }
            }
            else
            {
                // When a rule is selected in the tree, the list shows its fields, whose Tags are
                // strings rather than nodes. List selection is therefore ignored then, and the
                // tree rule is used.
                if (ctlList.SelectedItems.Count > 0 && node != null && node.GetNodeType() != NodeType.Rule)
                {
                    node = (Base.Node)ctlList.SelectedItems[0].Tag;
                    index = ctlList.SelectedItems[0].Index;
                    siblings = ctlList.Items.Count;
                }
            }
            // Connect is enabled for any selected node, but its handler works on _connection
            // rather than the node.
            btnRefresh.Enabled = node != null;
            bool connected = _connection != null && _connection.IsConnected();
            // Adding a rule needs a connected connection with a rule set or rule in scope, since
            // AddRule climbs from a rule to its rule set.
            bool isRuleSet = node != null && connected && (node.GetNodeType() == NodeType.RuleSet || node.GetNodeType() == NodeType.Rule);
            btnAddRule.Enabled = btnAddRuleJob.Enabled = btnAddStdImportJob.Enabled = isRuleSet;
            // A rule set can be added from any level, because AddRuleSet climbs up to the
            // connection.
            btnAddRuleSet.Enabled = node != null && connected && (node.GetNodeType() == NodeType.Connection ||
                node.GetNodeType() == NodeType.RuleSet ||
                node.GetNodeType() == NodeType.Rule);
            btnCopy.Enabled = node != null;
            btnDelete.Enabled = node != null;
            btnModify.Enabled = node != null;
            // For example, a rule at index 2 of 4 siblings can move up and down. At index 3 it can
            // only move up, since 3 < 4 - 1 fails.
            btnMoveUp.Enabled = node != null && node.GetNodeType() == NodeType.Rule && index > 0;
            btnMoveDown.Enabled = node != null && node.GetNodeType() == NodeType.Rule && index > -1 && index < siblings - 1;
        }

        // ================================================================================
        /// <summary>
        /// Return the icon of a node
        /// </summary>
        /// 
        private int GetIcon(Base.Node node, bool selected = false)
        {
            // Returns an index into imageList1: 1 for rule sets and 11 for job and sib rules. A
            // standard rule whose object type is found on the connection gets 6 if the content is
            // "binary" (any case), otherwise 3 or 4 depending on selected. An unknown type gets 5,
            // and any other node, such as a connection, gets 0.
            if (node.GetNodeType() == NodeType.RuleSet)
                return 1;
            if (node.GetNodeType() == NodeType.Rule)
            {
                Config.Rule rule = (Config.Rule)node;
                if (rule.ObjectType.StartsWith(":job:"))
                    return 11;
                if (rule.ObjectType.StartsWith(":sib:"))
                    return 11;
                // Types come from _connection, so a rule's icon depends on the connection last
                // selected in the tree.
                var types = _connection.GetObjectTypes(null);
                var tmp = types.FirstOrDefault(o => o.Id == rule.ObjectType);
                if (tmp != null)
                {
                    if (tmp.Content.Equals("binary", StringComparison.InvariantCultureIgnoreCase))
                        return 6;
                    if (selected == false)
                        return 3;
                    else
                        return 4;
                }
                return 5;
            }
            return 0;
        }

        // ================================================================================
        /// <summary>
        /// Get the display name of a node
        /// </summary>
        /// 
        private string GetName(Base.Node node)
        {
            // Connections and rule sets supply their own display names; rules are resolved through
            // the current connection.
            if (node.GetNodeType() == NodeType.Connection)
                return ((Config.Connection)node).GetDisplayName();
            if (node.GetNodeType() == NodeType.RuleSet)
                return ((Config.RuleSet)node).GetDisplayName();
            if (node.GetNodeType() == NodeType.Rule)
            {
                Config.Rule rule = (Config.Rule)node;
                if (rule.ObjectType.StartsWith(":job:"))
                {
                    // Substring(5) drops the five-character ":job:" prefix, leaving the id that is
                    // compared with the connection's ":jobs" nodes. If no node matches, the whole
                    // object type string is shown.
                    string id = rule.ObjectType.Substring(5);
                    var results = _connection.GetNodes(":jobs");
                    foreach (var result in results)
                    {
                        if (result.Id == id)
                            return result.Name;
                    }
                    return rule.ObjectType;
                }
                if (rule.ObjectType.StartsWith(":sib:"))
                {
                    // Same lookup for ":sib:" rules against the connection's ":sibs" nodes.
                    string id = rule.ObjectType.Substring(5);
                    var results = _connection.GetNodes(":sibs");
                    foreach (var result in results)
                    {
                        if (result.Id == id)
                            return result.Name;
                    }
                    return rule.ObjectType;
                }
                // Standard rules show the name of the object type whose id matches, or the raw
                // ObjectType if none matches.
                var types = _connection.GetObjectTypes("");
                foreach (var type in types)
                {
                    if (type.Id == rule.ObjectType)
                        return type.Name;
                }
                return rule.ObjectType;
            }
            // Any other node type gets an empty name.
            return "";
        }

        // ================================================================================
        /// <summary>
        /// Fill tree branch
        /// </summary>
        /// 
        private void FillTree(TreeNode treeRoot)
        {
            // The TreeNode's Tag must already hold the configuration object. Text and icons are
            // derived from it through GetName and GetIcon.
            Base.Node node = (Base.Node)treeRoot.Tag;
            treeRoot.Tag = node;
            treeRoot.Text = GetName(node);
            treeRoot.ImageIndex = GetIcon(node);
            treeRoot.SelectedImageIndex = GetIcon(node, true);
            // Clearing the children first lets callers refill an existing branch, after connecting
            // or editing, without duplicating nodes.
            treeRoot.Nodes.Clear();
            if (node.GetNodeType() == NodeType.Connection)
            {
                Config.Connection connection = (Config.Connection)node;
                // A connection gets rule set children only while connected, whereas a rule set
                // always lists its rules.
                if (connection.IsConnected())
                {
                    foreach (Config.RuleSet ruleSet in connection.RuleSets)
                    {
                        var treeItem = new TreeNode() { Tag = ruleSet };
                        // Recursion runs from connection to rule set to rule, and rules get no
                        // children, which keeps the tree at three levels.
                        FillTree(treeItem);
                        treeRoot.Nodes.Add(treeItem);
                    }
                }
            }
            if (node.GetNodeType() == NodeType.RuleSet)
            {
                Config.RuleSet ruleSet = (Config.RuleSet)node;
                foreach (Config.Rule rule in ruleSet.Rules)
                {
                    var treeItem = new TreeNode() { Tag = rule };
                    FillTree(treeItem);
                    treeRoot.Nodes.Add(treeItem);
                }
            }
        }

        // ================================================================================

        private void SwapTreeNode(TreeNode root, int index)
        {
            // Swaps the children at index and index + 1 by removing the first and reinserting it
            // one slot later. With index 2, the old index 3 shifts to 2 and the removed node lands
            // at 3. The lock stops AfterSelect from reacting if removing the selected node moves
            // the selection.
            _lockTree = true;
            TreeNode node = root.Nodes[index];
            root.Nodes.RemoveAt(index++);
            root.Nodes.Insert(index, node);
            _lockTree = false;
        }

        // ================================================================================

        private void SwapListItem(int index)
        {
            // Swaps list rows index and index + 1 the same way; list selection events only call
            // UpdateControls, so no lock is taken.
            ListViewItem node = ctlList.Items[index];
            ctlList.Items.RemoveAt(index++);
            ctlList.Items.Insert(index, node);
        }

        // ================================================================================
        /// <summary>
        /// Modify the selected node
        /// </summary>
        /// 
        private void Modify()
        {
            // Opens the editing dialog that fits the node, and after OK updates the tree node text
            // and icons and the list. Every branch returns without changes when the dialog is not
            // accepted.
            if (ctlTree.SelectedNode == null)
                return;
            Base.Node node = (Base.Node)ctlTree.SelectedNode.Tag;
            // With focus in the tree, the selected tree node itself is edited.
            if (ctlTree.ContainsFocus)
            {
                TreeNode selectedNode = ctlTree.SelectedNode;
                // is a connection
                if (node.GetNodeType() == NodeType.Connection)
                {
                    DlgConnection dlgConnection = new DlgConnection();
                    dlgConnection.Init(_config, (Config.Connection)node);
                    if (dlgConnection.ShowDialog() != DialogResult.OK)
                        return;
                    // The branch is rebuilt because FillTree also reloads the connection's rule
                    // sets, and the list is refilled to match.
                    FillTree(selectedNode);
                    EnumRuleSets();
                }
                // is a rule set
                if (node.GetNodeType() == NodeType.RuleSet)
                {
                    DlgRuleSet dlgRuleSet = new DlgRuleSet();
                    dlgRuleSet.Init(_config, (Config.RuleSet)node);
                    if (dlgRuleSet.ShowDialog() != DialogResult.OK)
                        return;
                    selectedNode.Text = GetName(node);
                    selectedNode.ImageIndex = GetIcon(node);
                    selectedNode.SelectedImageIndex = GetIcon(node, true);
                    EnumRules(node);
                    Config.RuleSet ruleSet = (Config.RuleSet)node;
                    // The path column is recomputed because the rule set was edited.
                    CheckRules(ruleSet);
                }
                // is a rule
                if (node.GetNodeType() == NodeType.Rule)
                {
                    Config.Rule rule = (Config.Rule)node;
                    // Job and sib rules have their own dialogs. A standard rule's dialog also
                    // needs the parent rule set, taken from the parent tree node.
                    if (rule.ObjectType.StartsWith(":job:"))
                    {
                        DlgRuleJob dlgRuleJob = new DlgRuleJob();
                        dlgRuleJob.Init(_config, _connection, rule);
                        if (dlgRuleJob.ShowDialog() != DialogResult.OK)
                            return;
                    }
                    else if (rule.ObjectType.StartsWith(":sib:"))
                    {
                        DlgRuleSib dlgRuleSib = new DlgRuleSib();
                        dlgRuleSib.Init(_config, _connection, rule);
                        if (dlgRuleSib.ShowDialog() != DialogResult.OK)
                            return;
                    }
                    else
                    {
                        Config.RuleSet ruleSet = (Config.RuleSet)selectedNode.Parent.Tag;
                        DlgRule dlgRule = new DlgRule();
                        dlgRule.Init(_config, _connection, ruleSet, rule);
                        if (dlgRule.ShowDialog() != DialogResult.OK)
                            return;
                    }
                    selectedNode.Text = GetName(node);
                    selectedNode.ImageIndex = GetIcon(node);
                    selectedNode.SelectedImageIndex = GetIcon(node, true);
                    // Refills the field list so it shows the rule's values after the edit.
                    EnumFields(node);
                }
            }
            else if (node.GetNodeType() != NodeType.Rule && ctlList.SelectedItems.Count > 0)
            {
                node = (Base.Node)ctlList.SelectedItems[0].Tag;
                int index = ctlList.SelectedItems[0].Index;
                TreeNode selectedNode = ctlTree.SelectedNode.Nodes[index];
                if (node.GetNodeType() == NodeType.RuleSet)
                {
                    Config.RuleSet ruleSet = (Config.RuleSet)node;
                    DlgRuleSet dlgRuleSet = new DlgRuleSet();
                    dlgRuleSet.Init(_config, ruleSet);
                    if (dlgRuleSet.ShowDialog() != DialogResult.OK)
                        return;
                    // The list row, and below the matching tree child, are both given the new name
                    // and icon so the two views stay in step.
                    ListViewItem item = ctlList.Items[index];
                    item.Tag = node;
                    item.Text = GetName(node);
                    item.ImageIndex = GetIcon(node);
                    item.SubItems[1].Text = ruleSet.Type;
                    selectedNode.Text = GetName(node);
                    selectedNode.ImageIndex = GetIcon(node);
                    selectedNode.SelectedImageIndex = GetIcon(node, true);
                    CheckRules((Config.RuleSet)node);
                }
                if (node.GetNodeType() == NodeType.Rule)
                {
                    Config.Rule rule = (Config.Rule)node;
                    // selectedNode is the rule's tree node here, so its parent holds the rule set.
                    Config.RuleSet ruleSet = (Config.RuleSet)selectedNode.Parent.Tag;
                    DlgRule dlgRule = new DlgRule();
                    dlgRule.Init(_config, _connection, ruleSet, rule);
                    if (dlgRule.ShowDialog() != DialogResult.OK)
                        return;
                    ListViewItem item = ctlList.Items[index];
                    item.Tag = node;
                    item.Text = GetName(node);
                    item.ImageIndex = GetIcon(node);
                    selectedNode.Text = GetName(node);
                    selectedNode.ImageIndex = GetIcon(node);
                    selectedNode.SelectedImageIndex = GetIcon(node, true);
                }
            }
            // Reached when no dialog was cancelled; the cancel paths return before this.
            UpdateControls();
        }

        // ================================================================================
        /// <summary>
        /// Set focus to tree causing a control update
        /// </summary>
        /// 
        private void ctlTree_Enter(object sender, EventArgs e)
        {
            // Entering the tree switches UpdateControls to tree mode, since it checks
            // ctlTree.ContainsFocus.
            UpdateControls();
        }

        // ================================================================================
        /// <summary>
        /// Selection of tree branch has changed
        /// </summary>
        /// 
        private void ctlTree_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Ignores selection changes made while nodes are swapped or reselected under
            // _lockTree.
            if (_lockTree)
                return;
            // The node type tells the depth: connections at the root, rule sets one level down,
            // rules two levels down. _connection is taken from the matching ancestor so later
            // operations use the right connection.
            Base.Node node = (Base.Node)e.Node.Tag;
            // tree branch was a connection
            if (node.GetNodeType() == NodeType.Connection)
            {
                _connection = (Config.Connection)node;
                EnumRuleSets();
            }
            // tree branch was a rule set
            else if (node.GetNodeType() == NodeType.RuleSet)
            {
                // to be on the safe side
                if (e.Node.Parent == null)
                    return;
                // The parent of a rule set node holds its connection.
                _connection = (Config.Connection)e.Node.Parent.Tag;
                EnumRules(node);
                Config.RuleSet ruleSet = (Config.RuleSet)node;
                CheckRules(ruleSet);
            }
            else
            {
                // to be on the safe side
                if (e.Node.Parent.Parent == null)
                    return;
                // Any other node is treated as a rule, and its grandparent holds the connection.
                _connection = (Config.Connection)e.Node.Parent.Parent.Tag;
                EnumFields(node);
            }
            UpdateControls();
        }

        // ================================================================================
        /// <summary>
        /// Tree item double click starts the modify function
        /// </summary>
        /// 
        private void ctlTree_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            Modify();
        }

        // ================================================================================
        /// <summary>
        /// List item double click starts the modify function
        /// </summary>
        /// 
        private void ctlList_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            Modify();
        }

        // ================================================================================
        /// <summary>
        /// Selection of list item has changed
        /// </summary>
        /// 
        private void ctlList_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateControls();
        }

        // ================================================================================
        /// <summary>
        /// Callback when the selection of an item in list changes
        /// </summary>
        /// 
        private void ctlList_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            UpdateControls();
        }

        // ================================================================================
        /// <summary>
        /// Mouse up callback showing field popup if appropriate
        /// </summary>
        /// 
        private void ctlList_MouseUp(object sender, MouseEventArgs e)
        {
            // Only right clicks are handled, and only while a rule is selected in the tree, which
            // is when the list shows its fields.
            if (e.Button != MouseButtons.Right)
                return;
            Base.Node treeNode = (Base.Node)ctlTree.SelectedNode?.Tag;
            if (treeNode == null || treeNode.GetNodeType() != NodeType.Rule)
                return;
            try
            {
                Point p = new Point(e.X, e.Y);
                // The menu is rebuilt on every right click, so changes to _config.Types appear at
                // the next click.
                contextMenu.MenuItems.Clear();
                MenuItem item = new MenuItem(GlobalResources.OpenEllipsis, new EventHandler(menuItem_Open));
                contextMenu.MenuItems.Add(item);
                item = new MenuItem("-");
                contextMenu.MenuItems.Add(item);
                // The Tag tells entries apart: 0 for the plain "name" entry and 1 for type fields,
                // which menuItem_Click wraps into a fields expression.
                item = new MenuItem("name") { Tag = 0, Enabled = true };
                contextMenu.MenuItems.Add(item);
                item.Click += new System.EventHandler(menuItem_Click);
                // One entry is added for each field of each configured type, labelled as the type
                // name, a dot and the field label.
                foreach (Base.Type type in _config.Types)
                {
                    foreach (Field field in type.Fields)
                    {
                        item = new MenuItem(type.Name + "." + field.Label) { Tag = 1, Enabled = true };
                        contextMenu.MenuItems.Add(item);
                        item.Click += new System.EventHandler(menuItem_Click);
                    }
                }
                item = new MenuItem("-");
                contextMenu.MenuItems.Add(item);
                item = new MenuItem(GlobalResources.ClearEllipsis, new EventHandler(menuItem_Clear));
                contextMenu.MenuItems.Add(item);
                // The point comes from the mouse event, so it is in list coordinates, as Show
                // expects for ctlList.
                contextMenu.Show(ctlList, p);
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
        }

        // ================================================================================
        /// <summary>
        /// Menu callback to open code editor
        /// </summary>
        /// 
        private void menuItem_Open(object sender, EventArgs e)
        {
            // Opens the scripting dialog on the selected row's raw value, kept in the row's Name.
            // On OK it writes the result back into the row and rebuilds the rule's fields.
            Base.Node node = (Base.Node)ctlTree.SelectedNode.Tag;
            if (node.GetNodeType() != NodeType.Rule)
                return;
            try
            {
                if (ctlList.SelectedItems.Count < 1)
                    return;
                // The row offset is kept so the edited value goes back to the same row after the
                // modal dialog closes.
                int offset = ctlList.SelectedItems[0].Index;
                string value = ctlList.SelectedItems[0].Name;
                var dlg = new DlgScripting();
                dlg.Init(_config, value);
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    ctlList.Items[offset].Name = dlg.Value;
                    ctlList.Items[offset].SubItems[1].Text = dlg.Value;
                    Config.Rule rule = (Config.Rule)node;
                    // rule.Fields is rebuilt from every row, using Tag as key and Name as value.
                    // Rows with an empty Name are left out, so only fields that have a value are
                    // stored.
                    rule.Fields.Clear();
                    foreach (ListViewItem item in ctlList.Items)
                    {
                        // Tag is a string here because EnumFields stores either the field label or
                        // the index field id in it.
                        string key = (string)item.Tag;
                        value = item.Name;
                        if (value.Length > 0)
                            rule.Fields.Add(new Field(key, value));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
        }

        // ================================================================================
        /// <summary>
        /// Menu callback to clear the selected field
        /// </summary>
        /// 
        private void menuItem_Clear(object sender, EventArgs e)
        {
            Base.Node node = (Base.Node)ctlTree.SelectedNode.Tag;
            if (node.GetNodeType() != NodeType.Rule)
                return;
            try
            {
                if (ctlList.SelectedItems.Count < 1)
                    return;
                int offset = ctlList.SelectedItems[0].Index;
                // Emptying Name makes the rebuild below drop this field from the rule.
                ctlList.Items[offset].Name = "";
                ctlList.Items[offset].SubItems[1].Text = "";
                Config.Rule rule = (Config.Rule)node;
                rule.Fields.Clear();
                foreach (ListViewItem item in ctlList.Items)
                {
                    string key = (string)item.Tag;
                    string value = item.Name;
                    if (value.Length > 0)
                        rule.Fields.Add(new Field(key, value));
                }
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
        }

        // ================================================================================
        /// <summary>
        /// Menu callback with selection to be set
        /// </summary>
        /// 
        private void menuItem_Click(object sender, EventArgs e)
        {
            Base.Node node = (Base.Node)ctlTree.SelectedNode.Tag;
            if (node.GetNodeType() != NodeType.Rule)
                return;
            try
            {
                if (ctlList.SelectedItems.Count < 1)
                    return;
                // The value goes into the selected row; without a selection the click does
                // nothing.
                int offset = ctlList.SelectedItems[0].Index;
                MenuItem item = (MenuItem)sender;
                string value = item.Text;
                // With Tag 1, menu text Invoice.Number becomes fields["Invoice.Number"]. The
                // "name" entry, with Tag 0, is stored as its plain text.
                if ((int)item.Tag > 0)
                    value = "fields[\"" + item.Text + "\"]";
                ctlList.Items[offset].Name = value;
                ctlList.Items[offset].SubItems[1].Text = value;
                Config.Rule rule = (Config.Rule)node;
                rule.Fields.Clear();
                // Rebuilds rule.Fields from all rows in the same way as menuItem_Open, so the new
                // value is saved into the rule at once.
                foreach (ListViewItem itm in ctlList.Items)
                {
                    string key = (string)itm.Tag;
                    value = itm.Name;
                    if (value.Length > 0)
                        rule.Fields.Add(new Field(key, value));
                }
                contextMenu.Dispose();
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
        }

        // ================================================================================
        /// <summary>
        /// Connect a connection
        /// </summary>
        /// 
        private void btnRefresh_Click(object sender, EventArgs e)
        {
            // Reconnects _connection: it drops an open connection first, then passes the stored
            // server, user, password, database and language by name, and connects. Any failure is
            // logged.
            if (_connection.IsConnected())
                _connection.Disconnect();
            try
            {
                _connection.SetParameter("server", _connection.Server);
                _connection.SetParameter("username", _connection.Username);
                _connection.SetParameter("password", _connection.Password);
                _connection.SetParameter("database", _connection.Database);
                _connection.SetParameter("language", _connection.Language);
                _connection.Connect();
                // Rebuilds the selected branch and replays AfterSelect so _connection, the list
                // and the buttons reflect the new connection state.
                FillTree(ctlTree.SelectedNode);
                ctlTree_AfterSelect(ctlTree, new TreeViewEventArgs(ctlTree.SelectedNode));
                UpdateControls();
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
        }

        // ================================================================================
        /// <summary>
        /// Show the drop down of the add button
        /// </summary>
        /// 
        private void btnAdd_Click(object sender, EventArgs e)
        {
            try
            {
                // Wired to the split button's main part, so clicking it opens the same drop-down
                // as the arrow. The as-cast leaves subItem null, and nothing shown, for any other
                // sender.
                var subItem = sender as ToolStripDropDownItem;
                subItem?.ShowDropDown();
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }

        }

        // ================================================================================
        /// <summary>
        /// Add a connection
        /// </summary>
        /// 
        private void AddConnection()
        {
            try
            {
                // The new connection is added to the config and tree only if the dialog returns
                // OK.
                var connection = new Config.Connection(_config);
                var dlg = new DlgConnection();
                dlg.Init(_config, connection);
                if (dlg.ShowDialog() != DialogResult.OK)
                    return;
                _config.Connections.Add(connection);
                var treeItem = new TreeNode() { Tag = connection };
                FillTree(treeItem);
                ctlTree.Nodes.Add(treeItem);
                // Selecting the new node raises AfterSelect, which makes it the current connection
                // and fills the list.
                ctlTree.SelectedNode = treeItem;
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
        }

        // ================================================================================

        private void btnAddConnection_Click(object sender, EventArgs e)
        {
            AddConnection();
        }

        // ================================================================================
        /// <summary>
        /// Add a rule set 
        /// </summary>
        /// 
        private void AddRuleSet()
        {
            try
            {
                var selectedNode = ctlTree.SelectedNode;
                Base.Node node = (Base.Node)selectedNode.Tag;
                // Climbs from a rule to its rule set and from a rule set to its connection, so
                // from any of the three levels the new set goes under that branch's connection.
                if (node.GetNodeType() == NodeType.Rule)
                {
                    selectedNode = selectedNode.Parent;
                    node = (Base.Node)selectedNode.Tag;
                }
                if (node.GetNodeType() == NodeType.RuleSet)
                {
                    selectedNode = selectedNode.Parent;
                    node = (Base.Node)selectedNode.Tag;
                }
                if (node.GetNodeType() == NodeType.Connection)
                {
                    var ruleSet = new Config.RuleSet(_config);
                    var dlg = new DlgRuleSet();
                    dlg.Init(_config, ruleSet);
                    if (dlg.ShowDialog() != DialogResult.OK)
                        return;
                    // Added to _connection, which AfterSelect set from this same branch.
                    _connection.RuleSets.Add(ruleSet);
                    var treeItem = new TreeNode() { Tag = ruleSet };
                    FillTree(treeItem);
                    selectedNode.Nodes.Add(treeItem);
                    ctlTree.SelectedNode = treeItem;
                }
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
        }

        // ================================================================================

        private void btnAddRuleSet_Click(object sender, EventArgs e)
        {
            AddRuleSet();
        }

        // ================================================================================
        /// <summary>
        /// Add a rule
        /// </summary>
        /// 
        private void AddRule(string ruleType = null)
        {
            try
            {
                var selectedNode = ctlTree.SelectedNode;
                Base.Node node = (Base.Node)selectedNode.Tag;
                // Walks up while the node type orders above RuleSet in NodeType, which takes a
                // rule to its parent rule set. If the walk does not end on a rule set, the cast
                // below throws and the error is logged.
                while (node.GetNodeType() > NodeType.RuleSet)
                {
                    selectedNode = selectedNode.Parent;
                    node = (Base.Node)selectedNode.Tag;
                }
                Config.RuleSet ruleSet = (Config.RuleSet)node;
                var rule = new Config.Rule(_config);
                // The three button handlers pass null, ":importJob" or ":stdImportJob" to pick the
                // standard, job or sib dialog. Any other value skips every dialog and adds the
                // rule as constructed.
                if (string.IsNullOrEmpty(ruleType))
                {
                    var dlg = new DlgRule();
                    dlg.Init(_config, _connection, ruleSet, rule);
                    if (dlg.ShowDialog() != DialogResult.OK)
                        return;
                }
                else if (ruleType == ":importJob")
                {
                    var dlg = new DlgRuleJob();
                    dlg.Init(_config, _connection, rule);
                    if (dlg.ShowDialog() != DialogResult.OK)
                        return;
                }
                else if (ruleType == ":stdImportJob")
                {
                    var dlg = new DlgRuleSib();
                    dlg.Init(_config, _connection, rule);
                    if (dlg.ShowDialog() != DialogResult.OK)
                        return;
                }
                // The rule is appended at the end of both the rule set and the tree branch.
                // Selecting it then fills its field list.
                ruleSet.Rules.Add(rule);
                var treeItem = new TreeNode() { Tag = rule };
                FillTree(treeItem);
                selectedNode.Nodes.Add(treeItem);
                ctlTree.SelectedNode = treeItem;
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
        }

        // ================================================================================

        private void btnAddRule_Click(object sender, EventArgs e)
        {
            AddRule();
        }

        // ================================================================================

        private void btnAddStdImportJob_Click(object sender, EventArgs e)
        {
            AddRule(":stdImportJob");
        }

        // ================================================================================

        private void btnAddRuleJob_Click(object sender, EventArgs e)
        {
            AddRule(":importJob");
        }

        // ================================================================================
        /// <summary>
        /// Delete a connection, rule set or a rule
        /// </summary>
        /// 
        private void btnDelete_Click(object sender, EventArgs e)
        {
            try
            {
                // Removes the item at the same index from its config collection and its tree
                // level, which keeps them aligned; no confirmation is asked.
                Base.Node node = (Base.Node)ctlTree.SelectedNode.Tag;
                if (ctlTree.ContainsFocus)
                {
                    int index = ctlTree.SelectedNode.Index;
                    if (node.GetNodeType() == NodeType.Connection)
                    {
                        // A root tree index equals the connection's position in
                        // _config.Connections.
                        _config.Connections.RemoveAt(index);
                        ctlTree.Nodes.RemoveAt(index);
                    }
                    else if (node.GetNodeType() == NodeType.RuleSet)
                    {
                        // _connection is the selected rule set's parent connection, as set by
                        // AfterSelect.
                        _connection.RuleSets.RemoveAt(index);
                        ctlTree.SelectedNode.Parent.Nodes.RemoveAt(index);
                    }
                    else
                    {
                        // A rule is removed from the rule set held by its parent tree node.
                        Config.RuleSet ruleSet = (Config.RuleSet)ctlTree.SelectedNode.Parent.Tag;
                        ruleSet.Rules.RemoveAt(index);
                        ctlTree.SelectedNode.Parent.Nodes.RemoveAt(index);
                    }
                }
                else
                {
                    if (ctlList.SelectedItems.Count < 1)
                        return;
                    int index = ctlList.SelectedItems[0].Index;
                    // In list mode, a connection's rows are rule sets and a rule set's rows are
                    // rules, and the row, tree child and collection entry share one index. A rule
                    // selected in the tree matches neither branch, so field rows are never deleted
                    // here.
                    if (node.GetNodeType() == NodeType.Connection)
                    {
                        _connection.RuleSets.RemoveAt(index);
                        ctlTree.SelectedNode.Nodes.RemoveAt(index);
                        ctlList.Items.RemoveAt(index);
                    }
                    else if (node.GetNodeType() == NodeType.RuleSet)
                    {
                        Config.RuleSet ruleSet = (Config.RuleSet)node;
                        ruleSet.Rules.RemoveAt(index);
                        ctlTree.SelectedNode.Nodes.RemoveAt(index);
                        ctlList.Items.RemoveAt(index);
                    }
                }
                // Only when the last connection is gone is the list cleared and UpdateControls
                // called here.
                if (ctlTree.Nodes.Count < 1)
                {
                    ctlList.Items.Clear();
                    UpdateControls();
                }
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
        }

        // ================================================================================
        /// <summary>
        /// Modify a connection, rule set or a rule
        /// </summary>
        /// 
        private void btnModify_Click(object sender, EventArgs e)
        {
            Modify();
        }

        // ================================================================================
        /// <summary>
        /// Copy a connection, rule set or rule
        /// </summary>
        /// 
        private void btnCopy_Click(object sender, EventArgs e)
        {
            try
            {
                // Duplicates are built with the copy constructors and appended at the end of their
                // collection and tree level.
                Base.Node node = (Base.Node)ctlTree.SelectedNode.Tag;
                if (ctlTree.ContainsFocus)
                {
                    // copying connection
                    if (node.GetNodeType() == NodeType.Connection)
                    {
                        // The copied connection's tree node gets only a name and icon, with no
                        // child nodes.
                        Config.Connection connection = new Config.Connection(_config, (Config.Connection)node);
                        _config.Connections.Add(connection);
                        var treeItem = new TreeNode(GetName(connection)) { ImageIndex = GetIcon(connection), Tag = connection };
                        ctlTree.Nodes.Add(treeItem);
                    }
                    // copying rule set
                    else if (node.GetNodeType() == NodeType.RuleSet)
                    {
                        Config.RuleSet ruleSet = new Config.RuleSet((Config.RuleSet)node);
                        _connection.RuleSets.Add(ruleSet);
                        var treeItem = new TreeNode() { Tag = ruleSet };
                        FillTree(treeItem);
                        ctlTree.SelectedNode.Parent.Nodes.Add(treeItem);
                    }
                    // copying rule
                    else if (node.GetNodeType() == NodeType.Rule)
                    {
                        Config.RuleSet ruleSet = (Config.RuleSet)ctlTree.SelectedNode.Parent.Tag;
                        Config.Rule rule = new Config.Rule((Config.Rule)node);
                        ruleSet.Rules.Add(rule);
                        var treeItem = new TreeNode() { Tag = rule };
                        FillTree(treeItem);
                        ctlTree.SelectedNode.Parent.Nodes.Add(treeItem);
                    }
                }
                else
                {
                    // In list mode, the selected row's rule set or rule is copied. A collection
                    // entry, tree child and list row are appended together so their indices stay
                    // aligned.
                    if (ctlList.SelectedItems.Count < 1)
                        return;
                    int index = ctlList.SelectedItems[0].Index;
                    // copying rule set
                    if (node.GetNodeType() == NodeType.Connection)
                    {
                        node = (Base.Node)ctlList.Items[index].Tag;
                        Config.RuleSet ruleSet = new Config.RuleSet((Config.RuleSet)node);
                        _connection.RuleSets.Add(ruleSet);
                        var treeItem = new TreeNode() { Tag = ruleSet };
                        FillTree(treeItem);
                        ctlTree.SelectedNode.Nodes.Add(treeItem);
                        var listItem = new ListViewItem(GetName(ruleSet)) { Tag = ruleSet, ImageIndex = GetIcon(ruleSet) };
                        listItem.SubItems.Add(ruleSet.Type);
                        ctlList.Items.Add(listItem);
                    }
                    // copying rule
                    else if (node.GetNodeType() == NodeType.RuleSet)
                    {
                        Config.RuleSet ruleSet = (Config.RuleSet)node;
                        node = (Base.Node)ctlList.Items[index].Tag;
                        Config.Rule rule = new Config.Rule((Config.Rule)node);
                        ruleSet.Rules.Add(rule);
                        var treeItem = new TreeNode() { Tag = rule };
                        FillTree(treeItem);
                        ctlTree.SelectedNode.Nodes.Add(treeItem);
                        var listItem = new ListViewItem(GetName(rule)) { Tag = rule, ImageIndex = GetIcon(rule) };
                        listItem.SubItems.Add(rule.Path);
                        ctlList.Items.Add(listItem);
                        // Recomputes the path column now that the list has a new last row.
                        CheckRules(ruleSet);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
        }

        // ================================================================================
        /// <summary>
        /// Move a rule up in the list
        /// </summary>
        /// 
        private void btnMoveUp_Click(object sender, EventArgs e)
        {
            try
            {
                // Moves a rule one place earlier in its rule set: from the tree when a rule has
                // focus there, or from the list when the tree shows a rule set. In any other case
                // root stays null and nothing moves.
                Base.Node node = (Base.Node)ctlTree.SelectedNode.Tag;
                TreeNode root = null;
                int index = -1;
                if (ctlTree.ContainsFocus)
                {
                    if (node.GetNodeType() == NodeType.Rule)
                    {
                        index = ctlTree.SelectedNode.Index;
                        root = ctlTree.SelectedNode.Parent;
                    }
                }
                else 
                {
                    if (node.GetNodeType() == NodeType.RuleSet)
                    {
                        // The button is enabled only with a row selected, which this index relies
                        // on.
                        index = ctlList.SelectedItems[0].Index;
                        root = ctlTree.SelectedNode;
                    }
                }
                if (root != null)
                {
                    Config.RuleSet ruleSet = (Config.RuleSet)root.Tag;
                    // List<T>.Reverse(index - 1, 2) swaps the two entries. For example, index 3
                    // swaps rule positions 2 and 3, and SwapTreeNode(root, 2) does the same in the
                    // tree.
                    ruleSet.Rules.Reverse(index - 1, 2);
                    SwapTreeNode(root, index - 1);
                    // List rows are swapped only when the list is showing this rule set's rules.
                    if (node.GetNodeType() == NodeType.RuleSet)
                        SwapListItem(index - 1);
                    if (ctlTree.ContainsFocus)
                    {
                        // The moved node is reselected under the lock so AfterSelect does not
                        // refill the list.
                        _lockTree = true;
                        ctlTree.SelectedNode = root.Nodes[index - 1];
                        _lockTree = false;
                    }
                    // Rule order changed, so the path column is recomputed.
                    CheckRules(ruleSet);
                    UpdateControls();
                }
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
        }

        // ================================================================================
        /// <summary>
        /// Move a rule down in the list
        /// </summary>
        /// 
        private void btnMoveDown_Click(object sender, EventArgs e)
        {
            try
            {
                Base.Node node = (Base.Node)ctlTree.SelectedNode.Tag;
                TreeNode root = null;
                int index = -1;
                if (ctlTree.ContainsFocus)
                {
                    if (node.GetNodeType() == NodeType.Rule)
                    {
                        index = ctlTree.SelectedNode.Index;
                        root = ctlTree.SelectedNode.Parent;
                    }
                }
                else
                {
                    if (node.GetNodeType() == NodeType.RuleSet)
                    {
                        index = ctlList.SelectedItems[0].Index;
                        root = ctlTree.SelectedNode;
                    }
                }
                if (root != null)
                {
                    Config.RuleSet ruleSet = (Config.RuleSet)root.Tag;
                    // Reverse(index, 2) swaps the rule with the next one; for example, index 1
                    // swaps positions 1 and 2. In the tree, the selection then follows the rule to
                    // index + 1.
                    ruleSet.Rules.Reverse(index, 2);
                    SwapTreeNode(root, index);
                    if (node.GetNodeType() == NodeType.RuleSet)
                        SwapListItem(index);
                    if (ctlTree.ContainsFocus)
                    {
                        _lockTree = true;
                        ctlTree.SelectedNode = root.Nodes[index + 1];
                        _lockTree = false;
                    }
                    CheckRules(ruleSet);
                    UpdateControls();
                }
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
        }

        // ================================================================================
        /// <summary>
        /// Save settings on close
        /// </summary>
        /// 
        private void btnOK_Click(object sender, EventArgs e)
        {
            // The configuration is written before the dialog closes. Setting DialogResult to OK
            // ends the modal ShowDialog call.
            _config.WriteConfig();
            DialogResult = DialogResult.OK;
            Dispose();
        }

        /// <summary>
        /// Opens the types dialog on the same configuration. The field context menu reads
        /// _config.Types on each right click, so edits made here show up there.
        /// </summary>
        private void btnIndexing_Click(object sender, EventArgs e)
        {
            var dlg = new DlgTypes(); 
            dlg.Init(_config);
            dlg.ShowDialog();
        }
    }
}
