/*
 * A WinForms dialog for editing a three-level configuration: connections, the rule sets under each
 * connection, and the rules under each rule set. The left tree mirrors `Config.Connections`. The
 * right list shows the children of the selected tree node, or the index fields of a selected rule.
 * Selecting a tree node sets `_connection` to the owning connection, and the list fillers and the
 * add, delete, copy and move handlers all read it. Edits change the `Config` objects, the tree and
 * the list side by side at matching indices. Only OK calls `WriteConfig`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DrareNo.Base;
using System.Linq;

namespace DrareNo.GoogleDrive
{
	using Node = DrareNo.Base.Node;

	internal class DlgSetup : Form
	{
		/// <summary>
		/// Configuration being edited; set by `Init`, which must run before the dialog is shown.
		/// </summary>
		Config _config;
		/// <summary>
		/// Connection that owns the current tree selection, assigned in `ctlTree_AfterSelect`. It
		/// stays null until something is selected; only `UpdateControls` checks it for null.
		/// </summary>
		Config.Connection _connection;
		/// <summary>
		/// Set while the code moves nodes or changes the tree selection itself, so
		/// `ctlTree_AfterSelect` ignores those events and leaves the list as it is.
		/// </summary>
		bool _lockTree;

		TableLayoutPanel tableLayoutPanel1;
		ToolStrip toolStrip1;
		SplitContainer splitContainer1;
		TreeView ctlTree;
		ListView ctlList;
		ToolStripButton btnRefresh;
		ToolStripSeparator toolStripSeparator1;
		ToolStripButton btnDelete;
		ToolStripSeparator toolStripSeparator2;
		ToolStripButton btnModify;
		ToolStripSeparator toolStripSeparator3;
		ToolStripButton btnMoveUp;
		ToolStripButton btnMoveDown;
		ImageList imageList1;
		Panel pnlBottom;
		Button btnOK;
		Button btnCancel;
		ContextMenu contextMenu;
		ToolStripButton btnCopy;
		ToolStripSeparator toolStripSeparator4;
		ToolStripSeparator sepIndexing;
		ToolStripButton btnIndexing;
		ToolStripSplitButton btnAdd;
		ToolStripMenuItem btnAddConnection;
		ToolStripMenuItem btnAddRuleSet;
		ToolStripMenuItem btnAddRule;
		System.ComponentModel.IContainer components = null;

		public DlgSetup()
		{
			InitializeComponent();

			_lockTree = false;
		}

		/// <summary>
		/// Builds one root tree node per connection, with subtrees filled by `FillTree`, then adds
		/// the two list columns. Their titles are overwritten later by whichever `Enum*` method
		/// fills the list. A width of -2 makes the second column size itself automatically.
		/// </summary>
		public void Init(Config config)
		{
			_config = config;

			foreach(Config.Connection connection in config.Connections)
			{
				TreeNode treeRoot = new TreeNode { Tag = connection };
				FillTree(treeRoot);
				ctlTree.Nodes.Add(treeRoot);
			}

			ctlList.Columns.Add(GlobalResources.Name, 150, HorizontalAlignment.Center);
			ctlList.Columns.Add(GlobalResources.Filter, -2, HorizontalAlignment.Left);

			UpdateControls();
		}

		/// <summary>
		/// Fills the list with the index fields that `_connection` reports for the rule's object
		/// type. Each item's Tag holds the field id, and its Name and second column hold the value
		/// of the rule field whose Label equals that id. The menu handlers later rebuild
		/// `rule.Fields` from these Names. Does nothing unless the node is a Rule.
		/// </summary>
		void EnumFields(Node node)
		{
			if(node.GetNodeType() != NodeType.Rule)
				return;

			ctlList.Columns[0].Text = GlobalResources.Label;
			ctlList.Columns[1].Text = GlobalResources.Value;
			ctlList.Items.Clear();

			Config.Rule rule = (Config.Rule)node;
			List<IndexField> indexFields = _connection.GetIndexFields(rule.ObjectType);

			foreach(IndexField property in indexFields)
			{
				// Required fields get an asterisk and image 8 instead of 7, so a required "Title"
				// shows as "Title*".
				string text = property.Name;
				if(property.Required)
					text += "*";

				ListViewItem item = new ListViewItem(text) { ImageIndex = (property.Required ? 8 : 7), Tag = property.Id };

				string val = "";
				// The first field with a matching Label wins; an id with no stored field shows an
				// empty value and keeps an empty Name.
				foreach(Field field in rule.Fields)
				{
					if(property.Id.Equals(field.Label))
					{
						val = field.Value;
						item.Name = field.Value;
						break;
					}
				}
				item.SubItems.Add(val);
				ctlList.Items.Add(item);
			}
		}

		/// <summary>
		/// Rewrites each list row's second column as the resolved path plus "/" plus the rule name.
		/// An empty name becomes "name", so a path resolving to "/A" with no name shows "/A/name".
		/// Every list item's Tag must be a `Config.Rule`; any exception is only logged.
		/// </summary>
		void CheckRules()
		{
			try
			{
				int count = 0;
				foreach(ListViewItem item in ctlList.Items)
				{
					Config.Rule rule = (Config.Rule)item.Tag;
					string name = rule.Name.Length > 0 ? rule.Name : "name";
					if(count < ctlList.Items.Count)
						ctlList.Items[count++].SubItems[1].Text = _connection.GetPath(rule.Path) + "/" + name;
				}
			}
			catch(Exception ex)
			{
				Logger.TraceException(ex);
			}
		}

		/// <summary>
		/// Lists the rules of a rule set with their raw Path. Callers follow with `CheckRules` to
		/// turn that into a resolved path. If the connection is not connected, the list is left
		/// empty with its columns retitled.
		/// </summary>
		void EnumRules(Node node)
		{
			if(node.GetNodeType() != NodeType.RuleSet)
				return;

			Config.RuleSet ruleset = (Config.RuleSet)node;
			ctlList.Columns[0].Text = GlobalResources.Type;
			ctlList.Columns[1].Text = GlobalResources.Path;
			ctlList.Items.Clear();

			if(!_connection.IsConnected())
				return;

			foreach(Config.Rule rule in ruleset.Rules)
			{
				ListViewItem item = new ListViewItem(GetName(rule)) { Tag = rule, ImageIndex = GetIcon(rule) };
				item.SubItems.Add(rule.Path);
				ctlList.Items.Add(item);
			}
		}

		/// <summary>
		/// Lists the rule sets of `_connection`, showing each one's Type in the second column; the
		/// list stays empty while disconnected.
		/// </summary>
		void EnumRuleSets()
		{
			ctlList.Columns[0].Text = GlobalResources.Name;
			ctlList.Columns[1].Text = GlobalResources.Filter;
			ctlList.Items.Clear();

			if(!_connection.IsConnected())
				return;

			foreach(Config.RuleSet ruleSet in _connection.RuleSets)
			{
				ListViewItem item = new ListViewItem(GetName(ruleSet)) { Tag = ruleSet, ImageIndex = GetIcon(ruleSet) };
				item.SubItems.Add(ruleSet.Type);
				ctlList.Items.Add(item);
			}
		}

		/// <summary>
		/// Recomputes which toolbar buttons are enabled from the item the user is acting on. With
		/// tree focus that is the selected tree node and its position among its siblings; a root
		/// node gives a count of 0. Otherwise it is the selected list item, except when the tree
		/// shows a rule, because then the list holds fields rather than nodes.
		/// </summary>
		public void UpdateControls()
		{
			Node node = (Node)ctlTree.SelectedNode?.Tag;

			int index = -1;
			int count = 0;
			if(ctlTree.ContainsFocus)
			{
				if(ctlTree.SelectedNode != null)
				{
					index = ctlTree.SelectedNode.Index;
					if(ctlTree.SelectedNode.Parent != null)
						count = ctlTree.SelectedNode.Parent.Nodes.Count;
				}
			}
			else
			{
				if(ctlList.SelectedItems.Count > 0)
				{
					// Here `index` and `count` come from the list, so the move buttons follow the
					// list item's position.
					if(node != null && node.GetNodeType() != NodeType.Rule)
					{
						node = (Node)ctlList.SelectedItems[0].Tag;
						index = ctlList.SelectedItems[0].Index;
						count = ctlList.Items.Count;
					}
				}
			}

			btnRefresh.Enabled = (node != null);
			var connected = (_connection != null && _connection.IsConnected());
			// Adding needs a live connection because the rule and rule-set dialogs and `GetName`
			// query it.
			btnAddRule.Enabled = (node != null && connected && (node.GetNodeType() == NodeType.RuleSet || node.GetNodeType() == NodeType.Rule));
			btnAddRuleSet.Enabled = (node != null && connected && (node.GetNodeType() == NodeType.Connection || node.GetNodeType() == NodeType.RuleSet || node.GetNodeType() == NodeType.Rule));
			btnCopy.Enabled = (node != null);
			btnDelete.Enabled = (node != null);
			btnModify.Enabled = (node != null);
			btnMoveUp.Enabled = (node != null && node.GetNodeType() == NodeType.Rule && index > 0);
			// Moving down needs a following sibling. For example, with three rules the last has
			// index 2 and count 3; 2 < 2 fails, so the button is disabled.
			btnMoveDown.Enabled = (node != null && node.GetNodeType() == NodeType.Rule && index > -1 && index < count - 1);
		}

		/// <summary>
		/// Returns an `imageList1` index: 1 for rule sets, and 3 or 4 (closed or open folder) for
		/// rules whose object type is "Collection" or "Folder". Other rules get 5, and anything
		/// else gets 0.
		/// </summary>
		int GetIcon(Node node, bool selected = false)
		{
			if(node.GetNodeType() == NodeType.RuleSet)
				return 1;

			if(node.GetNodeType() == NodeType.Rule)
			{
				Config.Rule rule = (Config.Rule)node;
				if(rule.ObjectType.Equals("Collection") || rule.ObjectType.Equals("Folder"))
					return selected ? 4 : 3;
				else
					return 5;
			}

			return 0;
		}

		/// <summary>
		/// Display text for a node. For a rule it looks up the object type id in
		/// `_connection.GetObjectTypes("")` and uses that type's name. If no type matches, it falls
		/// back to the raw id, so `_connection` must already be set when a rule is named.
		/// </summary>
		string GetName(Node node)
		{
			if(node.GetNodeType() == NodeType.Connection)
			{
				Config.Connection connection = (Config.Connection)node;
				return connection.GetDisplayName();
			}

			if(node.GetNodeType() == NodeType.RuleSet)
			{
				Config.RuleSet ruleSet = (Config.RuleSet)node;
				return ruleSet.GetDisplayName();
			}

			if(node.GetNodeType() == NodeType.Rule)
			{
				Config.Rule rule = (Config.Rule)node;
				foreach(ObjectType item in _connection.GetObjectTypes(""))
				{
					if(item.Id == rule.ObjectType)
						return item.Name;
				}
				return rule.ObjectType;
			}

			return "";
		}

		/// <summary>
		/// Refreshes the tree node's text and icons from its Tag, then discards and rebuilds its
		/// children recursively. A connection gets rule-set children only while connected, a rule
		/// set always lists its rules, and rules stay leaves.
		/// </summary>
		void FillTree(TreeNode treeRoot)
		{
			Node node = (Node)treeRoot.Tag;

			treeRoot.Tag = node;
			treeRoot.Text = GetName(node);
			treeRoot.ImageIndex = GetIcon(node);
			treeRoot.SelectedImageIndex = GetIcon(node, true);

			treeRoot.Nodes.Clear();

			if(node.GetNodeType() == NodeType.Connection)
			{
				Config.Connection connection = (Config.Connection)node;
				if(connection.IsConnected())
				{
					foreach(Config.RuleSet item in connection.RuleSets)
					{
						TreeNode treeItem = new TreeNode { Tag = item };
						FillTree(treeItem);
						treeRoot.Nodes.Add(treeItem);
					}
				}
			}

			if(node.GetNodeType() == NodeType.RuleSet)
			{
				Config.RuleSet ruleSet = (Config.RuleSet)node;

				foreach(Config.Rule item in ruleSet.Rules)
				{
					TreeNode treeItem = new TreeNode { Tag = item };
					FillTree(treeItem);
					treeRoot.Nodes.Add(treeItem);
				}
			}
		}


		/// <summary>
		/// Swaps the node at `index` with the one after it by removing it and reinserting it one
		/// slot later. For example, index 1 in [A,B,C] gives [A,C,B]. The lock stops the removal's
		/// selection change from refilling the list.
		/// </summary>
		void SwapTreeNode(TreeNode root, int index)
		{
			_lockTree = true;
			TreeNode node = root.Nodes[index];
			root.Nodes.RemoveAt(index++);
			root.Nodes.Insert(index, node);
			_lockTree = false;
		}

		/// <summary>
		/// Same swap for list items: index 1 in [A,B,C] gives [A,C,B].
		/// </summary>
		void SwapListItem(int index)
		{
			ListViewItem item = ctlList.Items[index];
			ctlList.Items.RemoveAt(index++);
			ctlList.Items.Insert(index, item);
		}

		/// <summary>
		/// Opens the matching edit dialog for the item being acted on and refreshes the tree and
		/// list only after OK. With tree focus it edits the selected node. With list focus it edits
		/// the selected list child and updates the tree child at the same index. While the tree
		/// shows a rule, list edits go through the context menu instead.
		/// </summary>
		void Modify()
		{
			if(ctlTree.SelectedNode == null)
				return;

			Node node = (Node)ctlTree.SelectedNode.Tag;
			if(ctlTree.ContainsFocus)
			{
				TreeNode treeNode = ctlTree.SelectedNode;

				if(node.GetNodeType() == NodeType.Connection)
				{
					DlgConnection connection = new DlgConnection();
					connection.Init((Config.Connection)node);
					if(connection.ShowDialog() != DialogResult.OK)
						return;

					// A connection edit rebuilds its whole subtree and the rule-set list, not just
					// its label.
					FillTree(treeNode);
					EnumRuleSets();
				}

				if(node.GetNodeType() == NodeType.RuleSet)
				{
					DlgRuleSet ruleSet = new DlgRuleSet();
					ruleSet.Init(_config, (Config.RuleSet)node);
					if(ruleSet.ShowDialog() != DialogResult.OK)
						return;

					treeNode.Text = GetName(node);
					treeNode.ImageIndex = GetIcon(node);
					treeNode.SelectedImageIndex = GetIcon(node, true);

					EnumRules(node);
					CheckRules();
				}

				if(node.GetNodeType() == NodeType.Rule)
				{
					DlgRule rule = new DlgRule();
					rule.Init(_config, _connection, (Config.Rule)node);
					if(rule.ShowDialog() != DialogResult.OK)
						return;

					treeNode.Text = GetName(node);
					treeNode.ImageIndex = GetIcon(node);
					treeNode.SelectedImageIndex = GetIcon(node, true);

					EnumFields(node);
				}
			}
			else
			{
				if(node.GetNodeType() != NodeType.Rule)
				{
					if(ctlList.SelectedItems.Count > 0)
					{
						node = (Node)ctlList.SelectedItems[0].Tag;
						int i = ctlList.SelectedItems[0].Index;
						// Relies on the list rows being in the same order as the selected tree
						// node's children.
						TreeNode treeNode = ctlTree.SelectedNode.Nodes[i];

						if(node.GetNodeType() == NodeType.RuleSet)
						{
							Config.RuleSet ruleSet = (Config.RuleSet)node;
							DlgRuleSet dlg = new DlgRuleSet();
							dlg.Init(_config, ruleSet);
							if(dlg.ShowDialog() != DialogResult.OK)
								return;

							ListViewItem item = ctlList.Items[i];
							item.Tag = node;
							item.Text = GetName(node);
							item.ImageIndex = GetIcon(node);
							item.SubItems[1].Text = ruleSet.Type;

							treeNode.Text = GetName(node);
							treeNode.ImageIndex = GetIcon(node);
							treeNode.SelectedImageIndex = GetIcon(node, true);
						}

						if(node.GetNodeType() == NodeType.Rule)
						{
							Config.Rule rule = (Config.Rule)node;
							DlgRule dlg = new DlgRule();
							dlg.Init(_config, _connection, rule);
							if(dlg.ShowDialog() != DialogResult.OK)
								return;

							ListViewItem item = ctlList.Items[i];
							item.Tag = node;
							item.Text = GetName(node);
							item.ImageIndex = GetIcon(node);

							treeNode.Text = GetName(node);
							treeNode.ImageIndex = GetIcon(node);
							treeNode.SelectedImageIndex = GetIcon(node, true);

							CheckRules();
						}
					}
				}
			}

			UpdateControls();
		}

		#region -   Form Tree Control Events   -

		void ctlTree_Enter(object sender, EventArgs e)
		{
			UpdateControls();
		}

		/// <summary>
		/// Sets `_connection` from the selected node: the node itself for a connection, its parent
		/// for a rule set, its grandparent for a rule. It then fills the list for that level.
		/// Ignored while `_lockTree` is set.
		/// </summary>
		void ctlTree_AfterSelect(object sender, TreeViewEventArgs e)
		{
			if(_lockTree)
				return;

			Node node = (Node)e.Node.Tag;
			if(node.GetNodeType() == NodeType.Connection)
			{
				_connection = (Config.Connection)node;
				EnumRuleSets();
			}
			else if(node.GetNodeType() == NodeType.RuleSet)
			{
				if(e.Node.Parent == null)
					return;

				_connection = (Config.Connection)e.Node.Parent.Tag;
				EnumRules(node);
				CheckRules();
			}
			else
			{
				// Any other node is treated as a rule, so it must have a parent rule set.
				if(e.Node.Parent.Parent == null)
					return;

				_connection = (Config.Connection)e.Node.Parent.Parent.Tag;
				EnumFields(node);
			}

			UpdateControls();
		}

		void ctlTree_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			Modify();
		}

		#endregion

		#region -   Form List Control Events   -

		void ctlList_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			Modify();
		}

		void ctlList_SelectedIndexChanged(object sender, EventArgs e)
		{
			UpdateControls();
		}

		void ctlList_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
		{
			UpdateControls();
		}

		/// <summary>
		/// On a right click while the tree shows a rule, rebuilds the context menu from scratch. It
		/// holds Open, the literal "name" entry (Tag 0), one "Type.Field" entry per field of every
		/// `_config` type (Tag 1), and Clear.
		/// </summary>
		void ctlList_MouseUp(object sender, MouseEventArgs e)
		{
			if(e.Button != MouseButtons.Right)
				return;

			Node node = (Node)ctlTree.SelectedNode?.Tag;
			if(node == null || node.GetNodeType() != NodeType.Rule)
				return;

			try
			{
				Point p = new Point(e.X, e.Y);
				contextMenu.MenuItems.Clear();

				MenuItem item = new MenuItem(GlobalResources.OpenEllipsis, new EventHandler(menuItem_Open));
				contextMenu.MenuItems.Add(item);

				item = new MenuItem("-");
				contextMenu.MenuItems.Add(item);

				item = new MenuItem("name") { Tag = 0, Enabled = true };
				contextMenu.MenuItems.Add(item);
				item.Click += new EventHandler(menuItem_Click);

				foreach(DrareNo.Base.Type type in _config.Types)
				{
					foreach(Field field in type.Fields)
					{
						item = new MenuItem(type.Name + "." + field.Label) { Tag = 1, Enabled = true };
						contextMenu.MenuItems.Add(item);
						item.Click += new EventHandler(menuItem_Click);
					}
				}

				item = new MenuItem("-");
				contextMenu.MenuItems.Add(item);

				item = new MenuItem(GlobalResources.ClearEllipsis, new EventHandler(menuItem_Clear));
				contextMenu.MenuItems.Add(item);

				contextMenu.Show(ctlList, p);
			}
			catch(Exception ex)
			{
				Logger.TraceException(ex);
			}
		}

		/// <summary>
		/// Opens the scripting dialog on the selected field's current value. On OK it stores the
		/// result in the item's Name and second column, then rebuilds `rule.Fields` from every list
		/// item. Fields whose Name is empty are dropped, so the rule keeps only fields that have a
		/// value.
		/// </summary>
		void menuItem_Open(object sender, EventArgs e)
		{
			Node node = (Node)ctlTree.SelectedNode.Tag;
			if(node.GetNodeType() != NodeType.Rule)
				return;

			try
			{
				if(ctlList.SelectedItems.Count < 1)
					return;

				int index = ctlList.SelectedItems[0].Index;
				string label = ctlList.SelectedItems[0].Name;

				DlgScripting dlg = new DlgScripting();
				dlg.Init(_config, label);
				if(dlg.ShowDialog() == DialogResult.OK)
				{
					ctlList.Items[index].Name = dlg.Value;
					ctlList.Items[index].SubItems[1].Text = dlg.Value;

					Config.Rule rule = (Config.Rule)node;
					rule.Fields.Clear();
					foreach(ListViewItem item in ctlList.Items)
					{
						string name = (string)item.Tag;
						label = item.Name;

						if(label.Length > 0)
							rule.Fields.Add(new Field(name, label));
					}
				}
			}
			catch(Exception ex)
			{
				Logger.TraceException(ex);
			}
		}

		/// <summary>
		/// Empties the selected field's value and rebuilds `rule.Fields` the same way, which
		/// removes that field from the rule.
		/// </summary>
		void menuItem_Clear(object sender, EventArgs e)
		{
			Node node = (Node)ctlTree.SelectedNode.Tag;
			if(node.GetNodeType() != NodeType.Rule)
				return;

			try
			{
				if(ctlList.SelectedItems.Count < 1)
					return;

				int index = ctlList.SelectedItems[0].Index;
				ctlList.Items[index].Name = "";
				ctlList.Items[index].SubItems[1].Text = "";

				Config.Rule rule = (Config.Rule)node;
				rule.Fields.Clear();
				foreach(ListViewItem item in ctlList.Items)
				{
					string name = (string)item.Tag;
					string label = item.Name;

					if(label.Length > 0)
						rule.Fields.Add(new Field(name, label));
				}
			}
			catch(Exception ex)
			{
				Logger.TraceException(ex);
			}
		}

		/// <summary>
		/// Tag 0 entries insert their text as is. Tag 1 entries are wrapped, so "Doc.Title" becomes
		/// `fields["Doc.Title"]`. The result becomes the selected field's value, and `rule.Fields`
		/// is rebuilt from all items.
		/// </summary>
		void menuItem_Click(object sender, EventArgs e)
		{
			Node node = (Node)ctlTree.SelectedNode.Tag;
			if(node.GetNodeType() != NodeType.Rule)
				return;

			try
			{
				if(ctlList.SelectedItems.Count < 1)
					return;

				int index = ctlList.SelectedItems[0].Index;
				MenuItem item = (MenuItem)sender;

				string label = item.Text;
				if((int)item.Tag > 0)
				{
					label = "fields[\"" + item.Text + "\"]";
				}
				ctlList.Items[index].Name = label;
				ctlList.Items[index].SubItems[1].Text = label;

				Config.Rule rule = (Config.Rule)node;
				rule.Fields.Clear();
				foreach(ListViewItem i in ctlList.Items)
				{
					string name = (string)i.Tag;
					label = i.Name;

					if(label.Length > 0)
						rule.Fields.Add(new Field(name, label));
				}

				contextMenu.Dispose();
			}
			catch(Exception ex)
			{
				Logger.TraceException(ex);
			}
		}

		#endregion

		#region -   Button Click Events   -

		/// <summary>
		/// Reconnects `_connection`, disconnecting first if needed. It then rebuilds the selected
		/// node's subtree and replays `ctlTree_AfterSelect` so the list reflects the fresh data; a
		/// failed connect is only logged.
		/// </summary>
		void btnRefresh_Click(object sender, EventArgs e)
		{
			if(_connection.IsConnected())
				_connection.Disconnect();

			try
			{
				_connection.Connect();
				FillTree(ctlTree.SelectedNode);
				ctlTree_AfterSelect(ctlTree, new TreeViewEventArgs(ctlTree.SelectedNode));
				UpdateControls();
			}
			catch(Exception ex)
			{
				Logger.TraceException(ex);
			}
		}

		/// <summary>
		/// The main part of the Add split button: adds a rule set when a connection is selected and
		/// a rule when a rule set is selected; with a rule selected it does nothing.
		/// </summary>
		void btnAdd_ButtonClick(object sender, EventArgs e)
		{
			try
			{
				Node node = (Node)ctlTree.SelectedNode.Tag;
				if(node.GetNodeType() == NodeType.Connection)
				{
					Config.RuleSet ruleSet = new Config.RuleSet(_config);

					DlgRuleSet dlg = new DlgRuleSet();
					dlg.Init(_config, ruleSet);
					if(dlg.ShowDialog() != DialogResult.OK)
						return;

					_connection.RuleSets.Add(ruleSet);

					TreeNode treeItem = new TreeNode { Tag = ruleSet };
					FillTree(treeItem);
					ctlTree.SelectedNode.Nodes.Add(treeItem);

					EnumRuleSets();
				}
				else if(node.GetNodeType() == NodeType.RuleSet)
				{
					Config.RuleSet ruleSet = (Config.RuleSet)node;
					Config.Rule rule = new Config.Rule(_config);

					DlgRule dlg = new DlgRule();
					dlg.Init(_config, _connection, rule);
					if(dlg.ShowDialog() != DialogResult.OK)
						return;

					ruleSet.Rules.Add(rule);

					TreeNode treeItem = new TreeNode { Tag = rule };
					FillTree(treeItem);
					ctlTree.SelectedNode.Nodes.Add(treeItem);

					EnumRules(node);
					CheckRules();
				}

			}
			catch(Exception ex)
			{
				Logger.TraceException(ex);
			}
		}

		/// <summary>
		/// Adds the connection only after its dialog returns OK. Selecting the new node fires
		/// `ctlTree_AfterSelect`, which makes it `_connection` and fills the list.
		/// </summary>
		void AddConnection()
		{
			try
			{
				Config.Connection connection = new Config.Connection(_config);

				DlgConnection dlg = new DlgConnection();
				dlg.Init(connection);
				if(dlg.ShowDialog() != DialogResult.OK)
					return;

				_config.Connections.Add(connection);

				TreeNode treeItem = new TreeNode { Tag = connection };
				FillTree(treeItem);
				ctlTree.Nodes.Add(treeItem);
				ctlTree.SelectedNode = treeItem;
			}
			catch(Exception ex)
			{
				Logger.TraceException(ex);
			}
		}

		void btnAddConnection_Click(object sender, EventArgs e)
		{
			AddConnection();
		}

		/// <summary>
		/// Walks up from the selection to the owning connection, relying on `NodeType` ordering
		/// Connection below RuleSet below Rule. The new rule set is appended to `_connection`, the
		/// same connection the walk reaches, because `ctlTree_AfterSelect` set it from that
		/// ancestor.
		/// </summary>
		void AddRuleSet()
		{
			try
			{
				TreeNode treeNode = ctlTree.SelectedNode;
				Node node = (Node)treeNode.Tag;
				while(node.GetNodeType() > NodeType.Connection)
				{
					treeNode = treeNode.Parent;
					node = (Node)treeNode.Tag;
				}

				if(node.GetNodeType() == NodeType.Connection)
				{
					Config.RuleSet ruleSet = new Config.RuleSet(_config);

					DlgRuleSet dlg = new DlgRuleSet();
					dlg.Init(_config, ruleSet);
					if(dlg.ShowDialog() != DialogResult.OK)
						return;

					_connection.RuleSets.Add(ruleSet);

					TreeNode treeItem = new TreeNode { Tag = ruleSet };
					FillTree(treeItem);
					treeNode.Nodes.Add(treeItem);

					ctlTree.SelectedNode = treeItem;
				}
			}
			catch(Exception ex)
			{
				Logger.TraceException(ex);
			}
		}

		void btnAddRuleSet_Click(object sender, EventArgs e)
		{
			AddRuleSet();
		}

		/// <summary>
		/// Walks up to the owning rule set. `btnAddRule` is enabled only when a rule set or rule is
		/// selected, so the walk stops at a rule set before the cast.
		/// </summary>
		void AddRule()
		{
			try
			{
				TreeNode treeNode = ctlTree.SelectedNode;
				Node node = (Node)treeNode.Tag;
				while(node.GetNodeType() > NodeType.RuleSet)
				{
					treeNode = treeNode.Parent;
					node = (Node)treeNode.Tag;
				}

				Config.RuleSet ruleSet = (Config.RuleSet)node;
				Config.Rule rule = new Config.Rule(_config);

				DlgRule dlg = new DlgRule();
				dlg.Init(_config, _connection, rule);
				if(dlg.ShowDialog() != DialogResult.OK)
					return;

				ruleSet.Rules.Add(rule);

				TreeNode treeItem = new TreeNode { Tag = rule };
				FillTree(treeItem);
				treeNode.Nodes.Add(treeItem);

				ctlTree.SelectedNode = treeItem;
			}
			catch(Exception ex)
			{
				Logger.TraceException(ex);
			}
		}

		void btnAddRule_Click(object sender, EventArgs e)
		{
			AddRule();
		}

		/// <summary>
		/// Removes the item at index `i` from the config list and from the tree, plus the list with
		/// list focus. This keeps all three in step only because their orders match. While the tree
		/// shows a rule, list focus deletes nothing.
		/// </summary>
		void btnDelete_Click(object sender, EventArgs e)
		{
			try
			{
				Node node = (Node)ctlTree.SelectedNode.Tag;
				if(ctlTree.ContainsFocus)
				{
					int i = ctlTree.SelectedNode.Index;

					if(node.GetNodeType() == NodeType.Connection)
					{
						_config.Connections.RemoveAt(i);
						ctlTree.Nodes.RemoveAt(i);
					}
					else if(node.GetNodeType() == NodeType.RuleSet)
					{
						_connection.RuleSets.RemoveAt(i);
						ctlTree.SelectedNode.Parent.Nodes.RemoveAt(i);
					}
					else
					{
						Config.RuleSet ruleset = (Config.RuleSet)ctlTree.SelectedNode.Parent.Tag;
						ruleset.Rules.RemoveAt(i);
						ctlTree.SelectedNode.Parent.Nodes.RemoveAt(i);
					}
				}
				else
				{
					if(ctlList.SelectedItems.Count < 1)
						return;

					int i = ctlList.SelectedItems[0].Index;

					if(node.GetNodeType() == NodeType.Connection)
					{
						_connection.RuleSets.RemoveAt(i);
						ctlTree.SelectedNode.Nodes.RemoveAt(i);
						ctlList.Items.RemoveAt(i);
					}
					else if(node.GetNodeType() == NodeType.RuleSet)
					{
						Config.RuleSet ruleset = (Config.RuleSet)node;
						ruleset.Rules.RemoveAt(i);
						ctlTree.SelectedNode.Nodes.RemoveAt(i);
						ctlList.Items.RemoveAt(i);
					}
				}

				// Once the last connection is gone, nothing can be selected, so the list is
				// cleared and the buttons disabled here.
				if(ctlTree.Nodes.Count < 1)
				{
					ctlList.Items.Clear();
					UpdateControls();
				}
			}
			catch(Exception ex)
			{
				Logger.TraceException(ex);
			}
		}

		void btnModify_Click(object sender, EventArgs e)
		{
			Modify();
		}

		/// <summary>
		/// Duplicates the acted-on node through the config copy constructors and appends the copy
		/// at the end of the same parent. With list focus, the tree node's selected child is copied
		/// and added to both the tree and the list.
		/// </summary>
		void btnCopy_Click(object sender, EventArgs e)
		{
			try
			{
				Node node = (Node)ctlTree.SelectedNode.Tag;
				if(ctlTree.ContainsFocus)
				{
					if(node.GetNodeType() == NodeType.Connection)
					{
						Config.Connection connection = new Config.Connection(_config, (Config.Connection)node);
						_config.Connections.Add(connection);

						TreeNode treeItem = new TreeNode(GetName(connection))
						{
							ImageIndex = GetIcon(connection),
							Tag = connection
						};
						ctlTree.Nodes.Add(treeItem);
					}
					else if(node.GetNodeType() == NodeType.RuleSet)
					{
						Config.RuleSet ruleSet = new Config.RuleSet((Config.RuleSet)node);
						_connection.RuleSets.Add(ruleSet);

						TreeNode treeItem = new TreeNode { Tag = ruleSet };
						FillTree(treeItem);
						ctlTree.SelectedNode.Parent.Nodes.Add(treeItem);
					}
					else if(node.GetNodeType() == NodeType.Rule)
					{
						Config.RuleSet ruleset = (Config.RuleSet)ctlTree.SelectedNode.Parent.Tag;
						Config.Rule rule = new Config.Rule((Config.Rule)node);
						ruleset.Rules.Add(rule);

						TreeNode treeItem = new TreeNode { Tag = rule };
						FillTree(treeItem);
						ctlTree.SelectedNode.Parent.Nodes.Add(treeItem);
					}
				}
				else
				{
					if(ctlList.SelectedItems.Count < 1)
						return;

					int i = ctlList.SelectedItems[0].Index;
					if(node.GetNodeType() == NodeType.Connection)
					{
						node = (Node)ctlList.Items[i].Tag;
						Config.RuleSet ruleSet = new Config.RuleSet((Config.RuleSet)node);
						_connection.RuleSets.Add(ruleSet);

						TreeNode treeItem = new TreeNode { Tag = ruleSet };
						FillTree(treeItem);
						ctlTree.SelectedNode.Nodes.Add(treeItem);

						ListViewItem item = new ListViewItem(GetName(ruleSet)) { Tag = ruleSet, ImageIndex = GetIcon(ruleSet) };
						item.SubItems.Add(ruleSet.Type);
						ctlList.Items.Add(item);
					}
					else if(node.GetNodeType() == NodeType.RuleSet)
					{
						Config.RuleSet ruleSet = (Config.RuleSet)node;
						node = (Node)ctlList.Items[i].Tag;
						Config.Rule rule = new Config.Rule((Config.Rule)node);
						ruleSet.Rules.Add(rule);

						TreeNode treeItem = new TreeNode { Tag = rule };
						FillTree(treeItem);
						ctlTree.SelectedNode.Nodes.Add(treeItem);

						ListViewItem item = new ListViewItem(GetName(rule)) { Tag = rule, ImageIndex = GetIcon(rule) };
						item.SubItems.Add(rule.Path);
						ctlList.Items.Add(item);

						CheckRules();
					}
				}
			}
			catch(Exception ex)
			{
				Logger.TraceException(ex);
			}
		}

		/// <summary>
		/// Swaps the acted-on rule with the one before it, either a rule selected in the tree or a
		/// rule row in a rule set's list. `Reverse(index - 1, 2)` swaps the pair in the model, so
		/// index 2 swaps elements 1 and 2. The tree and list get the same swap. With tree focus,
		/// the moved node is reselected under the lock so the list is not refilled.
		/// </summary>
		void btnMoveUp_Click(object sender, EventArgs e)
		{
			try
			{
				Node node = (Node)ctlTree.SelectedNode.Tag;
				TreeNode treeNode = null;
				int index = -1;

				if(ctlTree.ContainsFocus)
				{
					if(node.GetNodeType() == NodeType.Rule)
					{
						index = ctlTree.SelectedNode.Index;
						treeNode = ctlTree.SelectedNode.Parent;
					}
				}
				else
				{
					if(node.GetNodeType() == NodeType.RuleSet)
					{
						index = ctlList.SelectedItems[0].Index;
						treeNode = ctlTree.SelectedNode;
					}
				}

				if(treeNode != null)
				{
					Config.RuleSet ruleSet = (Config.RuleSet)treeNode.Tag;
					ruleSet.Rules.Reverse(index - 1, 2);


					SwapTreeNode(treeNode, index - 1);
					if(node.GetNodeType() == NodeType.RuleSet)
					{
						SwapListItem(index - 1);
					}

					if(ctlTree.ContainsFocus)
					{
						_lockTree = true;
						ctlTree.SelectedNode = treeNode.Nodes[index - 1];
						_lockTree = false;
					}

					UpdateControls();
				}
			}
			catch(Exception ex)
			{
				Logger.TraceException(ex);
			}
		}

		/// <summary>
		/// Mirror of move up: `Reverse(index, 2)` swaps the rule with its successor, so index 1
		/// swaps elements 1 and 2. The tree and list are swapped at the same index, and with tree
		/// focus the selection follows to `index + 1`.
		/// </summary>
		void btnMoveDown_Click(object sender, EventArgs e)
		{
			try
			{
				Node node = (Node)ctlTree.SelectedNode.Tag;
				TreeNode treeNode = null;
				int index = -1;
				if(ctlTree.ContainsFocus)
				{
					if(node.GetNodeType() == NodeType.Rule)
					{
						index = ctlTree.SelectedNode.Index;
						treeNode = ctlTree.SelectedNode.Parent;
					}
				}
				else
				{
					if(node.GetNodeType() == NodeType.RuleSet)
					{
						index = ctlList.SelectedItems[0].Index;
						treeNode = ctlTree.SelectedNode;
					}
				}

				if(treeNode != null)
				{
					Config.RuleSet ruleset = (Config.RuleSet)treeNode.Tag;
					ruleset.Rules.Reverse(index, 2);

					SwapTreeNode(treeNode, index);
					if(node.GetNodeType() == NodeType.RuleSet)
					{
						SwapListItem(index);
					}

					if(ctlTree.ContainsFocus)
					{
						_lockTree = true;
						ctlTree.SelectedNode = treeNode.Nodes[index + 1];
						_lockTree = false;
					}

					UpdateControls();
				}
			}
			catch(Exception ex)
			{
				Logger.TraceException(ex);
			}
		}

		/// <summary>
		/// Saves the configuration before closing; Cancel only sets a Cancel result through the
		/// designer, so nothing is written.
		/// </summary>
		void btnOK_Click(object sender, EventArgs e)
		{
			_config.WriteConfig();
			DialogResult = DialogResult.OK;
			Dispose();
		}

		/// <summary>
		/// Opens the indexing types dialog on the same config; its result is not checked here.
		/// </summary>
		void btnIndexing_Click(object sender, EventArgs e)
		{
			DlgTypes dlg = new DlgTypes();
			dlg.Init(_config);
			dlg.ShowDialog();
		}
		#endregion

		#region -   Designer   -

		protected override void Dispose(bool disposing)
		{
			if(disposing && components != null)
				components.Dispose();

			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer layout. The order of `imageList1` keys fixes the indices that `GetIcon` and
		/// `EnumFields` use: 0 to 5 for tree and list icons, and 7 and 8 for plain and required
		/// fields.
		/// </summary>
		void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DlgSetup));
			tableLayoutPanel1 = new TableLayoutPanel();
			toolStrip1 = new ToolStrip();
			btnRefresh = new ToolStripButton();
			toolStripSeparator1 = new ToolStripSeparator();
			btnAdd = new ToolStripSplitButton();
			btnAddConnection = new ToolStripMenuItem();
			btnAddRuleSet = new ToolStripMenuItem();
			btnAddRule = new ToolStripMenuItem();
			btnDelete = new ToolStripButton();
			toolStripSeparator2 = new ToolStripSeparator();
			btnCopy = new ToolStripButton();
			toolStripSeparator4 = new ToolStripSeparator();
			btnModify = new ToolStripButton();
			toolStripSeparator3 = new ToolStripSeparator();
			btnMoveUp = new ToolStripButton();
			btnMoveDown = new ToolStripButton();
			sepIndexing = new ToolStripSeparator();
			btnIndexing = new ToolStripButton();
			splitContainer1 = new SplitContainer();
			ctlTree = new TreeView();
			imageList1 = new ImageList();
			ctlList = new ListView();
			pnlBottom = new Panel();
			btnOK = new Button();
			btnCancel = new Button();
			contextMenu = new ContextMenu();
			tableLayoutPanel1.SuspendLayout();
			toolStrip1.SuspendLayout();
			splitContainer1.Panel1.SuspendLayout();
			splitContainer1.Panel2.SuspendLayout();
			splitContainer1.SuspendLayout();
			pnlBottom.SuspendLayout();
			SuspendLayout();
			//
			// tableLayoutPanel1
			//
			tableLayoutPanel1.ColumnCount = 1;
			tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
			tableLayoutPanel1.Controls.Add(toolStrip1, 0, 0);
			tableLayoutPanel1.Controls.Add(splitContainer1, 0, 1);
			tableLayoutPanel1.Controls.Add(pnlBottom, 0, 2);
			tableLayoutPanel1.Dock = DockStyle.Fill;
			tableLayoutPanel1.Location = new Point(0, 0);
			tableLayoutPanel1.Margin = new Padding(4);
			tableLayoutPanel1.Name = "tableLayoutPanel1";
			tableLayoutPanel1.RowCount = 3;
			tableLayoutPanel1.RowStyles.Add(new RowStyle());
			tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
			tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 37F));
			tableLayoutPanel1.Size = new Size(789, 452);
			tableLayoutPanel1.TabIndex = 0;
			//
			// toolStrip1
			//
			toolStrip1.Items.AddRange(new ToolStripItem[] { btnRefresh, toolStripSeparator1, btnAdd, btnDelete, toolStripSeparator2, btnCopy, toolStripSeparator4, btnModify, toolStripSeparator3, btnMoveUp, btnMoveDown, sepIndexing, btnIndexing });
			toolStrip1.Location = new Point(0, 0);
			toolStrip1.Name = "toolStrip1";
			toolStrip1.Size = new Size(789, 31);
			toolStrip1.TabIndex = 0;
			toolStrip1.Text = "toolStrip1";
			//
			// btnRefresh
			//
			btnRefresh.DisplayStyle = ToolStripItemDisplayStyle.Image;
			btnRefresh.Image = (Image)resources.GetObject("btnRefresh.Image");
			btnRefresh.ImageScaling = ToolStripItemImageScaling.None;
			btnRefresh.ImageTransparentColor = Color.Lime;
			btnRefresh.Name = "btnRefresh";
			btnRefresh.Size = new Size(28, 28);
			btnRefresh.Text = "Connect";
			btnRefresh.Click += new EventHandler(btnRefresh_Click);
			//
			// toolStripSeparator1
			//
			toolStripSeparator1.Name = "toolStripSeparator1";
			toolStripSeparator1.Size = new Size(6, 31);
			//
			// btnAdd
			//
			btnAdd.DisplayStyle = ToolStripItemDisplayStyle.Image;
			btnAdd.DropDownItems.AddRange(new ToolStripItem[] { btnAddConnection, btnAddRuleSet, btnAddRule });
			btnAdd.Image = (Image)resources.GetObject("btnAdd.Image");
			btnAdd.ImageScaling = ToolStripItemImageScaling.None;
			btnAdd.ImageTransparentColor = Color.Lime;
			btnAdd.Name = "btnAdd";
			btnAdd.Size = new Size(40, 28);
			btnAdd.Text = "Add";
			btnAdd.ButtonClick += new EventHandler(btnAdd_ButtonClick);
			//
			// btnAddConnection
			//
			btnAddConnection.Image = (Image)resources.GetObject("btnAddConnection.Image");
			btnAddConnection.ImageScaling = ToolStripItemImageScaling.None;
			btnAddConnection.ImageTransparentColor = Color.Lime;
			btnAddConnection.Name = "btnAddConnection";
			btnAddConnection.Size = new Size(160, 30);
			btnAddConnection.Text = "Connection";
			btnAddConnection.Click += new EventHandler(btnAddConnection_Click);
			//
			// btnAddRuleSet
			//
			btnAddRuleSet.Image = (Image)resources.GetObject("btnAddRuleSet.Image");
			btnAddRuleSet.ImageScaling = ToolStripItemImageScaling.None;
			btnAddRuleSet.ImageTransparentColor = Color.Lime;
			btnAddRuleSet.Name = "btnAddRuleSet";
			btnAddRuleSet.Size = new Size(160, 30);
			btnAddRuleSet.Text = "Rule Set";
			btnAddRuleSet.Click += new EventHandler(btnAddRuleSet_Click);
			//
			// btnAddRule
			//
			btnAddRule.Name = "btnAddRule";
			btnAddRule.Size = new Size(160, 30);
			btnAddRule.Text = "Rule";
			btnAddRule.Click += new EventHandler(btnAddRule_Click);
			//
			// btnDelete
			//
			btnDelete.DisplayStyle = ToolStripItemDisplayStyle.Image;
			btnDelete.Image = (Image)resources.GetObject("btnDelete.Image");
			btnDelete.ImageScaling = ToolStripItemImageScaling.None;
			btnDelete.ImageTransparentColor = Color.Lime;
			btnDelete.Name = "btnDelete";
			btnDelete.Size = new Size(28, 28);
			btnDelete.Text = "Delete";
			btnDelete.Click += new EventHandler(btnDelete_Click);
			//
			// toolStripSeparator2
			//
			toolStripSeparator2.Name = "toolStripSeparator2";
			toolStripSeparator2.Size = new Size(6, 31);
			//
			// btnCopy
			//
			btnCopy.DisplayStyle = ToolStripItemDisplayStyle.Image;
			btnCopy.Image = (Image)resources.GetObject("btnCopy.Image");
			btnCopy.ImageScaling = ToolStripItemImageScaling.None;
			btnCopy.ImageTransparentColor = Color.Lime;
			btnCopy.Name = "btnCopy";
			btnCopy.Size = new Size(28, 28);
			btnCopy.Text = "Copy";
			btnCopy.Click += new EventHandler(btnCopy_Click);
			//
			// toolStripSeparator4
			//
			toolStripSeparator4.Name = "toolStripSeparator4";
			toolStripSeparator4.Size = new Size(6, 31);
			//
			// btnModify
			//
			btnModify.DisplayStyle = ToolStripItemDisplayStyle.Image;
			btnModify.Image = (Image)resources.GetObject("btnModify.Image");
			btnModify.ImageScaling = ToolStripItemImageScaling.None;
			btnModify.ImageTransparentColor = Color.Lime;
			btnModify.Name = "btnModify";
			btnModify.Size = new Size(28, 28);
			btnModify.Text = "Properties";
			btnModify.Click += new EventHandler(btnModify_Click);
			//
			// toolStripSeparator3
			//
			toolStripSeparator3.Name = "toolStripSeparator3";
			toolStripSeparator3.Size = new Size(6, 31);
			//
			// btnMoveUp
			//
			btnMoveUp.DisplayStyle = ToolStripItemDisplayStyle.Image;
			btnMoveUp.Image = (Image)resources.GetObject("btnMoveUp.Image");
			btnMoveUp.ImageScaling = ToolStripItemImageScaling.None;
			btnMoveUp.ImageTransparentColor = Color.Lime;
			btnMoveUp.Name = "btnMoveUp";
			btnMoveUp.Size = new Size(28, 28);
			btnMoveUp.Text = "Move up";
			btnMoveUp.Click += new EventHandler(btnMoveUp_Click);
			//
			// btnMoveDown
			//
			btnMoveDown.DisplayStyle = ToolStripItemDisplayStyle.Image;
			btnMoveDown.Image = (Image)resources.GetObject("btnMoveDown.Image");
			btnMoveDown.ImageScaling = ToolStripItemImageScaling.None;
			btnMoveDown.ImageTransparentColor = Color.Lime;
			btnMoveDown.Name = "btnMoveDown";
			btnMoveDown.Size = new Size(28, 28);
			btnMoveDown.Text = "Move down";
			btnMoveDown.Click += new EventHandler(btnMoveDown_Click);
			//
			// sepIndexing
			//
			sepIndexing.Name = "sepIndexing";
			sepIndexing.Size = new Size(6, 31);
			//
			// btnIndexing
			//
			btnIndexing.DisplayStyle = ToolStripItemDisplayStyle.Image;
			btnIndexing.Image = (Image)resources.GetObject("btnIndexing.Image");
			btnIndexing.ImageScaling = ToolStripItemImageScaling.None;
			btnIndexing.ImageTransparentColor = Color.Lime;
			btnIndexing.Name = "btnIndexing";
			btnIndexing.Size = new Size(28, 28);
			btnIndexing.Text = "Indexing";
			btnIndexing.Click += new EventHandler(btnIndexing_Click);
			//
			// splitContainer1
			//
			splitContainer1.Dock = DockStyle.Fill;
			splitContainer1.Location = new Point(4, 35);
			splitContainer1.Margin = new Padding(4);
			splitContainer1.Name = "splitContainer1";
			splitContainer1.Panel1.Controls.Add(ctlTree);
			splitContainer1.Panel2.Controls.Add(ctlList);
			splitContainer1.Size = new Size(781, 376);
			splitContainer1.SplitterDistance = 257;
			splitContainer1.SplitterWidth = 5;
			splitContainer1.TabIndex = 1;
			//
			// ctlTree
			//
			ctlTree.Dock = DockStyle.Fill;
			ctlTree.HideSelection = false;
			ctlTree.ImageIndex = 0;
			ctlTree.ImageList = imageList1;
			ctlTree.Location = new Point(0, 0);
			ctlTree.Margin = new Padding(4);
			ctlTree.Name = "ctlTree";
			ctlTree.SelectedImageIndex = 0;
			ctlTree.Size = new Size(257, 376);
			ctlTree.TabIndex = 0;
			ctlTree.AfterSelect += new TreeViewEventHandler(ctlTree_AfterSelect);
			ctlTree.Enter += new EventHandler(ctlTree_Enter);
			ctlTree.MouseDoubleClick += new MouseEventHandler(ctlTree_MouseDoubleClick);
			//
			// imageList1
			//
			imageList1.ImageStream = (ImageListStreamer)resources.GetObject("imageList1.ImageStream");
			imageList1.TransparentColor = Color.Lime;
			imageList1.Images.SetKeyName(0, "connection_16x16.bmp");
			imageList1.Images.SetKeyName(1, "ruleset_16x16.bmp");
			imageList1.Images.SetKeyName(2, "cabinet_16x16.bmp");
			imageList1.Images.SetKeyName(3, "folder_closed_16x16.bmp");
			imageList1.Images.SetKeyName(4, "folder_open_16x16.bmp");
			imageList1.Images.SetKeyName(5, "document_16x16.bmp");
			imageList1.Images.SetKeyName(6, "file_16x16.bmp");
			imageList1.Images.SetKeyName(7, "field_16x16.bmp");
			imageList1.Images.SetKeyName(8, "field_special_16x16.bmp");
			//
			// ctlList
			//
			ctlList.Dock = DockStyle.Fill;
			ctlList.FullRowSelect = true;
			ctlList.HeaderStyle = ColumnHeaderStyle.Nonclickable;
			ctlList.HideSelection = false;
			ctlList.Location = new Point(0, 0);
			ctlList.Margin = new Padding(4);
			ctlList.MultiSelect = false;
			ctlList.Name = "ctlList";
			ctlList.Size = new Size(519, 376);
			ctlList.SmallImageList = imageList1;
			ctlList.TabIndex = 0;
			ctlList.UseCompatibleStateImageBehavior = false;
			ctlList.View = View.Details;
			ctlList.ItemSelectionChanged += new ListViewItemSelectionChangedEventHandler(ctlList_ItemSelectionChanged);
			ctlList.SelectedIndexChanged += new EventHandler(ctlList_SelectedIndexChanged);
			ctlList.MouseDoubleClick += new MouseEventHandler(ctlList_MouseDoubleClick);
			ctlList.MouseUp += new MouseEventHandler(ctlList_MouseUp);
			//
			// pnlBottom
			//
			pnlBottom.Controls.Add(btnOK);
			pnlBottom.Controls.Add(btnCancel);
			pnlBottom.Dock = DockStyle.Fill;
			pnlBottom.Location = new Point(4, 419);
			pnlBottom.Margin = new Padding(4);
			pnlBottom.Name = "pnlBottom";
			pnlBottom.Size = new Size(781, 29);
			pnlBottom.TabIndex = 2;
			//
			// btnOK
			//
			btnOK.Dock = DockStyle.Right;
			btnOK.Location = new Point(581, 0);
			btnOK.Margin = new Padding(4);
			btnOK.Name = "btnOK";
			btnOK.Size = new Size(100, 29);
			btnOK.TabIndex = 1;
			btnOK.Text = "OK";
			btnOK.UseVisualStyleBackColor = true;
			btnOK.Click += new EventHandler(btnOK_Click);
			//
			// btnCancel
			//
			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.Dock = DockStyle.Right;
			btnCancel.Location = new Point(681, 0);
			btnCancel.Margin = new Padding(4);
			btnCancel.Name = "btnCancel";
			btnCancel.Size = new Size(100, 29);
			btnCancel.TabIndex = 0;
			btnCancel.Text = "Cancel";
			btnCancel.UseVisualStyleBackColor = true;
			//
			// DlgSetup
			//
			AcceptButton = btnOK;
			AutoScaleMode = AutoScaleMode.None;
			CancelButton = btnCancel;
			ClientSize = new Size(789, 452);
			ControlBox = false;
			Controls.Add(tableLayoutPanel1);
			Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
			Margin = new Padding(4);
			MaximizeBox = false;
			MinimumSize = new Size(131, 115);
			Name = "DlgSetup";
			Text = "DrareNo for Google Drive";
			tableLayoutPanel1.ResumeLayout(false);
			tableLayoutPanel1.PerformLayout();
			toolStrip1.ResumeLayout(false);
			toolStrip1.PerformLayout();
			splitContainer1.Panel1.ResumeLayout(false);
			splitContainer1.Panel2.ResumeLayout(false);
			splitContainer1.ResumeLayout(false);
			pnlBottom.ResumeLayout(false);
			ResumeLayout(false);
		}

		#endregion
	}
}
