/*
 * A modal editor for one rule of a rule set. Init copies the rule into _saved, fills the combo
 * boxes and the field list from the connection, and enables OK. Browsing and choosing an object
 * type write the path and type into the rule straight away, then refill the dependent lists. OK
 * writes name, ACL, retention, overwrite mode and field mappings into the rule. Cancel restores
 * path, type and fields from _saved. Each field mapping lives in a ListViewItem: Tag holds the
 * index field id, and Name holds the expression shown in the third column.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;

using DrareNo.Base;

namespace DrareNo.TorroVan
{
	internal partial class DlgRule : Form
	{
		/// <summary>
		/// Set only when a listed object type's Id equals the rule's ObjectType, or when the user
		/// picks one; it stays null until then, and ValidateObjectType then reports false.
		/// </summary>
		ObjectType					_objectType;
		Config						_config;
		Config.Rule					_rule;	
		/// <summary>
		/// Copy of the rule taken in Init; Cancel restores from it.
		/// </summary>
		Config.Rule					_saved;
		Config.RuleSet				_ruleSet;
		Config.Connection			_connection;
		List<IndexField>			_indexFields;
		List<ObjectType>			_objectTypes;

		/// <summary>
		/// Init must be called before the form is shown, because every other method reads the
		/// fields that Init sets.
		/// </summary>
		public DlgRule()
		{
		    InitializeComponent();
		}
		/// <summary>
		/// Checks that the rule's object type is allowed in its context, using the same path
		/// derivation as EnumObjectTypes. With an empty path, the type of the rule before it
		/// becomes the context: for a rule at index 2 whose predecessor has type X, the path is
		/// ":type:X". A rule not yet in the set uses the last rule's type. The first rule, or any
		/// rule in an empty set, fails.
		/// </summary>
		bool ValidateObjectType()
		{
			if (_objectType == null)
				return false;
			string path = string.IsNullOrEmpty(_rule.Path) ? "" : _rule.Path;
			if (path == "")
			{
				int index = _ruleSet.Rules.IndexOf(_rule);
				if (index < 0)
				{
					if (_ruleSet.Rules.Count > 0)
						path = ":type:" + ((Config.Rule)_ruleSet.Rules.Last()).ObjectType;
					else return false;
				}
				// For a rule not in the set, index is -1, so neither branch runs and the path
				// built above is kept.
				if (index == 0)
					return false;
				else if (index > 0)
					path = ":type:" + ((Config.Rule)_ruleSet.Rules[index - 1]).ObjectType;
			}

			List<ObjectType> ots = _connection.GetObjectTypes(path);
			return ots.Any(objectType => _rule.ObjectType == objectType.Id);
		}
		public void Init(Config config, Config.Connection connection, Config.RuleSet ruleSet, Config.Rule rule)
		{
			_config = config;
			_connection = connection;
			_ruleSet = ruleSet;
			_rule = rule;
			// The copy is made before any control can change the rule, so Cancel can go back to
			// the state the rule had on entry.
			_saved = new Config.Rule(rule);

			// The rule stores a node id, and the connection turns it into a readable path for
			// display.
			ctlFolder.Text = string.IsNullOrEmpty(_rule.Path) ? "" : connection.GetPath(_rule.Path);

			// Must come before EnumIndexFields, which reads ctlObjectTypes.SelectedIndex and
			// _objectTypes.
			EnumObjectTypes();
			EnumAcls();
			EnumRtds();

			// Preset name expressions; ctlName is not a drop-down list, so the user may also type
			// free text, which OK stores as is.
			ctlName.Items.Add("name");
			ctlName.Items.Add("name + extension");
			ctlName.Items.Add("name + \"_\" + counter");

			// Adds one fields["Type.Label"] expression for each field of each configured type.
			foreach (DrareNo.Base.Type type in config.Types)
				foreach (DrareNo.Base.Field field in type.Fields)
					ctlName.Items.Add("fields[\"" + type.Name + "." + field.Label + "\"]");

			ctlName.Items.Add("filename"); 

			ctlName.Text = rule.Name;

			// If the stored mode matches none of the four, no button is checked, and OK then
			// leaves Overwrite unchanged.
			ctlNever.Checked = rule.Overwrite == ConfigBase.OverWrite.Never;
			ctlIgnore.Checked = rule.Overwrite == ConfigBase.OverWrite.Ignore;
			ctlRename.Checked = rule.Overwrite == ConfigBase.OverWrite.Rename;
			ctlUpdate.Checked = rule.Overwrite == ConfigBase.OverWrite.Update;

			ctlIndexFields.Columns.Add(GlobalResources.Label, 100, HorizontalAlignment.Left);
			ctlIndexFields.Columns.Add(GlobalResources.Type, 80, HorizontalAlignment.Left);
			// A width of -2 lets the ListView size the Value column itself.
			ctlIndexFields.Columns.Add(GlobalResources.Value, -2, HorizontalAlignment.Left);

			EnumIndexFields();
			UpdateControls();
		}
		void UpdateControls()
		{
			btnOk.Enabled = ValidateObjectType();
		}
		void EnumIndexFields()
		{
			ListIndexFields(false);
		}
		void ClearIndexFields()
		{
			ListIndexFields(true);
		}
		/// <summary>
		/// Rebuilds the field list for the selected object type. If no type is selected, or the
		/// query throws, the list and _indexFields stay empty. A mapping is shown when one of the
		/// rule's Fields has a Label equal to the index field's Id. With clear set, matched rows
		/// get an empty value, so OK drops them.
		/// </summary>
		void ListIndexFields(bool clear)
		{
			ctlIndexFields.Items.Clear();
			try
			{
				_indexFields = new List<IndexField>();

				int index = ctlObjectTypes.SelectedIndex;
				if (index < 0)
					return;

				_indexFields = _connection.GetIndexFields(_objectTypes[index].Id);
				foreach (IndexField indexField in _indexFields)
				{
					string name = indexField.Name;
					// Required fields get a trailing asterisk and image 7
					// ("field_special_16x16.bmp") instead of 6 ("field_16x16.bmp").
					if (indexField.Required) name += "*";
					ListViewItem item = new ListViewItem(name)
					{
						Tag = indexField.Id,
						ImageIndex = indexField.Required ? 7 : 6
					};
					item.SubItems.Add(indexField.Type);
					foreach (DrareNo.Base.Field field in _rule.Fields)
						if (indexField.Id.Equals(field.Label))
						{
							// Rows without a matching rule field get no third subitem and keep an
							// empty Name, so OK skips them.
							string stringValue = clear ? "" : field.Value;
							item.SubItems.Add(stringValue);
							item.Name = stringValue;
							break;
						}
					ctlIndexFields.Items.Add(item);
				}
			}
			catch (Exception exc)
			{
				Logger.TraceException(exc);
			}
		}
		void EnumObjectTypes()
		{
			ctlObjectTypes.Items.Clear();
			// When the path is empty, the context is derived as in ValidateObjectType; without a
			// usable context the combo box stays empty and _objectTypes is not refreshed.
			string path = string.IsNullOrEmpty(_rule.Path) ? "" : _rule.Path;
			if (path == "")
			{
				int index = _ruleSet.Rules.IndexOf(_rule);
				if (index < 0)
				{
					if (_ruleSet.Rules.Count > 0)
						path = ":type:" + ((Config.Rule)_ruleSet.Rules.Last()).ObjectType;
					else return;
				}
				if (index == 0)
					return;
				else if (index > 0)
					path = ":type:" + ((Config.Rule)_ruleSet.Rules[index - 1]).ObjectType;
			}

			_objectTypes = _connection.GetObjectTypes(path);
			foreach (ObjectType objectType in _objectTypes)
			{
				int index = ctlObjectTypes.Items.Add(objectType.Name);
				if (objectType.Id == _rule.ObjectType)
				{
					ctlObjectTypes.SelectedIndex = index;
					_objectType = objectType;
				}
			}
		}
		/// <summary>
		/// Entry 0 is "(default)", so item i+1 stands for list entry i. OK relies on this offset
		/// and on GetList returning the same order. Entries are "realm.name": the name is shown,
		/// and the realm is what the rule stores and matches against. Re-running this resets the
		/// selection to the rule's stored Acl, so an unsaved choice is lost.
		/// </summary>
		void EnumAcls()
		{
			ctlAccessControlLists.Items.Clear();
			ctlAccessControlLists.Items.Add("(default)");
			ctlAccessControlLists.SelectedIndex = 0;

			List<string> acls = _connection.GetList(":acls");
			foreach (string acl in acls)
			{
				string realm = "";
				string name = "";
				int index = acl.IndexOf('.');
				if (index > 0)
				{
					realm = acl.Substring(0, index);
					name = acl.Substring(index + 1);
				}
				int index1 = ctlAccessControlLists.Items.Add(name);
				if (realm.Equals(_rule.Acl))
					ctlAccessControlLists.SelectedIndex = index1;
			}
		}
		/// <summary>
		/// Same layout and matching as EnumAcls, for retention definitions, against the rule's Rtd.
		/// </summary>
		void EnumRtds()
		{
			ctlRetentionDefinitions.Items.Clear();
			ctlRetentionDefinitions.Items.Add("(default)");
			ctlRetentionDefinitions.SelectedIndex = 0;

			List<string> rtds = _connection.GetList(":rtds");
			foreach (string rtd in rtds)
			{
				string realm = "";
				string name = "";
				int index = rtd.IndexOf('.');
				if (index > 0)
				{
					realm = rtd.Substring(0, index);
					name = rtd.Substring(index + 1);
				}
				int index1 = ctlRetentionDefinitions.Items.Add(name);
				if (realm.Equals(_rule.Rtd))
					ctlRetentionDefinitions.SelectedIndex = index1;
			}
		}
		void btnClear_Click(object sender, EventArgs e)
		{
			ClearItems();
		}
		/// <summary>
		/// Rebuilds the context menu on each right click: Open, the literal "name" (Tag 0), one
		/// entry per configured type field (Tag 1), and Clear.
		/// </summary>
		void ctlIndexFields_MouseUp(object sender, MouseEventArgs e)
		{
			try
			{
				if (e.Button != MouseButtons.Right)
				{
					return;
				}
				Point menuPosition = new Point(e.X, e.Y);
				contextMenu.MenuItems.Clear();
				MenuItem menuItem = new MenuItem(GlobalResources.OpenEllipsis, new EventHandler(menuItem_Open));
				contextMenu.MenuItems.Add(menuItem);
				menuItem = new MenuItem("-");
				contextMenu.MenuItems.Add(menuItem);
				menuItem = new MenuItem("name") { Tag = 0, Enabled = true };
				contextMenu.MenuItems.Add(menuItem);
				menuItem.Click += new EventHandler(menuItem_Click);
				foreach (DrareNo.Base.Type type in _config.Types)
				{
					foreach (DrareNo.Base.Field field in type.Fields)
					{
						menuItem = new MenuItem(type.Name + "." + field.Label) { Tag = 1, Enabled = true };
						contextMenu.MenuItems.Add(menuItem);
						menuItem.Click += new EventHandler(menuItem_Click);
					}
				}
				menuItem = new MenuItem("-");
				contextMenu.MenuItems.Add(menuItem);
				menuItem = new MenuItem(GlobalResources.ClearEllipsis, new EventHandler(menuItem_Clear));
				contextMenu.MenuItems.Add(menuItem);

				contextMenu.Show(this.ctlIndexFields, menuPosition);
			}
			catch (Exception exc)
			{
				Logger.TraceException(exc);
			}
		}
		/// <summary>
		/// Passes the row's current expression to DlgScripting. On OK the row is replaced at the
		/// same position, with the new expression in both Name and the Value column.
		/// </summary>
		void menuItem_Open(Object sender, EventArgs e)
		{
			try
			{
				if (ctlIndexFields.SelectedItems.Count < 1)
				{
					return;
				}
				int index = ctlIndexFields.SelectedItems[0].Index;
				string value = ctlIndexFields.SelectedItems[0].Name;

				DlgScripting dlg = new DlgScripting();
				dlg.Init(_config, value);
				if (dlg.ShowDialog() == DialogResult.OK)
				{
					ListViewItem item = new ListViewItem()
					{
						Tag = ctlIndexFields.SelectedItems[0].Tag,
						Text = ctlIndexFields.SelectedItems[0].Text,
						Name = dlg.Value,
						ImageIndex = ctlIndexFields.SelectedItems[0].ImageIndex
					};
					item.SubItems.Add(ctlIndexFields.SelectedItems[0].SubItems[1].Text);
					item.SubItems.Add(dlg.Value);
					ctlIndexFields.Items.RemoveAt(index);
					ctlIndexFields.Items.Insert(index, item);
				}
			}
			catch (Exception exc)
			{
				Logger.TraceException(exc);
			}
		}
		/// <summary>
		/// Tag 0 inserts the menu text itself. Tag above 0 wraps it: "Invoice.Number" becomes
		/// fields["Invoice.Number"]. Only the list row changes; the rule gets it on OK.
		/// </summary>
		void menuItem_Click(Object sender, EventArgs e)
		{
			try
			{
				if (ctlIndexFields.SelectedItems.Count < 1)
				{
					return;
				}
				int index = ctlIndexFields.SelectedItems[0].Index;
				MenuItem menuItem = (MenuItem)sender;
				string value = menuItem.Text;
				if ((int)menuItem.Tag > 0)
				{
					value = "fields[\"" + menuItem.Text + "\"]";
				}
				ListViewItem item = new ListViewItem()
				{
					Tag = ctlIndexFields.SelectedItems[0].Tag,
					Text = ctlIndexFields.SelectedItems[0].Text,
					Name = value,
					ImageIndex = ctlIndexFields.SelectedItems[0].ImageIndex
				};
				item.SubItems.Add(ctlIndexFields.SelectedItems[0].SubItems[1].Text);
				item.SubItems.Add(value);
				ctlIndexFields.Items.RemoveAt(index);
				ctlIndexFields.Items.Insert(index, item);
			}
			catch (Exception exc)
			{
				Logger.TraceException(exc);
			}
		}
		/// <summary>
		/// Unlike Open and the expression items, Clear also rebuilds _rule.Fields at once, from
		/// every row with a non-empty Name.
		/// </summary>
		void menuItem_Clear(Object sender, EventArgs e)
		{
			try
			{
				if (ctlIndexFields.SelectedItems.Count < 1)
				{
					return;
				}
				int index = ctlIndexFields.SelectedItems[0].Index;
				ListViewItem item = new ListViewItem()
				{
					Tag = ctlIndexFields.SelectedItems[0].Tag,
					Text = ctlIndexFields.SelectedItems[0].Text,
					Name = string.Empty,
					ImageIndex = ctlIndexFields.SelectedItems[0].ImageIndex
				};
				item.SubItems.Add(ctlIndexFields.SelectedItems[0].SubItems[1].Text);
				ctlIndexFields.Items.RemoveAt(index);
				ctlIndexFields.Items.Insert(index, item);
				_rule.Fields.Clear();
				foreach (ListViewItem viewItem in ctlIndexFields.Items)
				{
					string key = (string)viewItem.Tag;
					string value = viewItem.Name;
					if (value.Length > 0)
						_rule.Fields.Add(new DrareNo.Base.Field(key, value));
				}
			}
			catch (Exception exc)
			{
				Logger.TraceException(exc);
			}
		}

		void btnCancel_Click(object sender, EventArgs e)
		{
			// Browsing and choosing a type change the rule at once; Cancel puts them back.
			_rule.Path = _saved.Path;
			_rule.ObjectType = _saved.ObjectType;
			_rule.Fields = _saved.Fields;
			Dispose();
		}
		/// <summary>
		/// The ACL and retention lists are fetched again here, and the selected index minus one is
		/// mapped back to the realm part of the entry. "(default)", or an entry without a dot,
		/// stores an empty string.
		/// </summary>
		void btnOk_Click(object sender, EventArgs e)
		{
			// general
			_rule.Name = ctlName.Text;

			_rule.Acl = "";
			int index = ctlAccessControlLists.SelectedIndex;
			index--;
			if (index >= 0)
			{
				List<string> acls = _connection.GetList(":acls");
				string sacl = acls[index];
				int index1 = sacl.IndexOf('.');
				if (index1 > 0)
				{
					_rule.Acl = sacl.Substring(0, index1);
				}
			}

			_rule.Rtd = "";
			index = ctlRetentionDefinitions.SelectedIndex;
			index--;
			if (index >= 0)
			{
				List<string> retentionDefinitions = _connection.GetList(":rtds");
				string srtd = retentionDefinitions[index];
				int index1 = srtd.IndexOf('.');
				if (index1 > 0)
				{
					_rule.Rtd = srtd.Substring(0, index1);
				}
			}

			if (ctlNever.Checked) _rule.Overwrite = ConfigBase.OverWrite.Never;
			else if (ctlIgnore.Checked) _rule.Overwrite = ConfigBase.OverWrite.Ignore;
			else if (ctlRename.Checked) _rule.Overwrite = ConfigBase.OverWrite.Rename;
			else if (ctlUpdate.Checked) _rule.Overwrite = ConfigBase.OverWrite.Update;

			// fields
			_rule.Fields.Clear();
			// Only rows with a non-empty expression become rule fields; the key is the index field
			// id kept in Tag.
			foreach (ListViewItem viewItem in ctlIndexFields.Items)
			{
				string key = (string)viewItem.Tag;
				string value = viewItem.Name;
				if (value.Length > 0)
					_rule.Fields.Add(new DrareNo.Base.Field(key, value));
			}

			DialogResult = DialogResult.OK;
			Dispose();
		}
		void ClearItems()
		{
			ClearIndexFields();
		}
		/// <summary>
		/// On OK the chosen node becomes the rule's path at once. Everything that depends on the
		/// path is then refilled in the same order as in Init, and OK is re-validated.
		/// </summary>
		private void btnBrowse_Click(object sender, EventArgs e)
		{
			var breadcrumb = new Breadcrumb(_connection, _rule.Path);
			var dialog = new Box.DlgBrowse();
			dialog.Init(breadcrumb);
			if (dialog.ShowDialog() == DialogResult.OK)
			{
				_rule.Path = breadcrumb.Node.Id;
				ctlFolder.Text = _rule.Path.Length > 0 ? _connection.GetPath(_rule.Path) : "";
				EnumObjectTypes();
				EnumAcls();
				EnumRtds();
				EnumIndexFields();
				UpdateControls();
			}
		}

		/// <summary>
		/// Changing the type drops all field mappings, because they belong to the old type's index
		/// fields. Cancel can still restore them from _saved.
		/// </summary>
		void ctlObjectTypes_SelectionChangeCommitted(object sender, EventArgs e)
		{
			try
			{
				int index = ctlObjectTypes.SelectedIndex;
				_objectType = _objectTypes[index];
				_rule.ObjectType = _objectType.Id;
				_rule.Fields.Clear();
				EnumAcls();
				EnumRtds();
				EnumIndexFields();
				UpdateControls();
			}
			catch (Exception exc)
			{
				Logger.TraceException(exc);
			}
		}
	}
}
