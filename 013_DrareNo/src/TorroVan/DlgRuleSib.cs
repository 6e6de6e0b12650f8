/*
 * Edits one mapping rule in a dialog: a batch picked from the connection's ":sibs" nodes, plus
 * index-field values and free key/value variables for four levels (batch, unit, document, page).
 * Init must run before the form is shown. It reads the rule into the controls, building each
 * level's index-field list from the connection's definitions for that level, and fills a level's
 * variable list only when that level defines a visible "_F_VARIABLES" field. While the dialog is
 * open, values live only in the ListView items: an index field's script sits in the item's Name,
 * and a variable's value sits in its second cell. btnOk_Click is the only place that writes them
 * back into the rule, and it replaces all of the rule's fields.
 */
#region Imports

using System;
using System.Drawing;
using System.Windows.Forms;
using DrareNo.Base;
using SortOrder = System.Windows.Forms.SortOrder;

#endregion

namespace DrareNo.TorroVan
{
    /// <summary>
    /// The control fields are created and wired in InitializeComponent. The data fields below hold
    /// what Init receives and what the lists load from it.
    /// </summary>
    internal class DlgRuleSib : Form
    {
        /// <summary>
        /// Supplies the types whose fields fill both context menus, and is passed on to
        /// DlgScripting.
        /// </summary>
        private Config _config;
        /// <summary>
        /// The rule being edited. Its Fields are read whenever a list is built and are replaced as
        /// a whole by btnOk_Click.
        /// </summary>
        private Config.Rule _rule;
        /// <summary>
        /// Source of the batch nodes and of each level's index-field definitions.
        /// </summary>
        private Config.Connection _connection;
        /// <summary>
        /// Kept in the same order as the ctlBatches items, so a combo index is also an index into
        /// this list when ObjectType is saved.
        /// </summary>
        private System.Collections.Generic.List<Node> _batches;
        /// <summary>
        /// Holds whichever level's definitions were fetched last, because each List*IndexFields
        /// call overwrites it.
        /// </summary>
        private System.Collections.Generic.List<IndexField> _indexFields;

        /// <summary>
        /// One cache per level. Each stays null until the first load fills it from _rule.Fields;
        /// after that the Clear buttons refill it from the rows on screen, so keys survive a clear.
        /// </summary>
        private System.Collections.Generic.List<Base.Field> _batchVariables;
        private System.Collections.Generic.List<Base.Field> _unitVariables;
        private System.Collections.Generic.List<Base.Field> _documentVariables;
        private System.Collections.Generic.List<Base.Field> _pageVariables;

        /// <summary>
        /// Owns imageList1 and is disposed in Dispose(bool).
        /// </summary>
        private System.ComponentModel.IContainer components;
        private Button btnOk;
        private Button btnCancel;
        /// <summary>
        /// A single menu shared by all eight lists. It is emptied and refilled on every
        /// right-click, so its entries always belong to the list that was clicked.
        /// </summary>
        private ContextMenu contextMenu;
        private TabControl tabControl1;
        private TabPage tabPage1;
        private ComboBox ctlBatches;
        private ImageList imageList1;
        private System.Windows.Forms.Label lblJobs;
        private TabPage tabPage2;
        private TabControl tabControl2;
        private TabPage tabPage3;
        private TabPage tabPage4;
        private TabPage tabPage5;
        private TabPage tabPage6;
        private ListView ctlBatchIndexFields;
        private Button btnClearBatchIndexFields;
        private System.Windows.Forms.Label lblBatchVariables;
        private Button btnDeleteBatchVariable;
        private Button btnAddBatchVariable;
        private ListView ctlBatchVariables;
        private Button btnClearBatchVariables;
        private System.Windows.Forms.Label lblUnitVariables;
        private Button btnDeleteUnitVariable;
        private Button btnAddUnitVariable;
        private ListView ctlUnitVariables;
        private Button btnClearUnitVariables;
        private ListView ctlUnitIndexFields;
        private Button btnClearUnitIndexFields;
        private System.Windows.Forms.Label lblDocumentVariables;
        private Button btnDeleteDocumentVariable;
        private Button btnAddDocumentVariable;
        private ListView ctlDocumentVariables;
        private Button btnClearDocumentVariables;
        private ListView ctlDocumentIndexFields;
        private Button btnClearDocumentIndexFields;
        private System.Windows.Forms.Label lblPageVariables;
        private Button btnDeletePageVariable;
        private Button btnAddPageVariable;
        private ListView ctlPageVariables;
        private Button btnClearPageVariables;
        private ListView ctlPageIndexFields;
        private Button btnClearPageIndexFields;

        /// <summary>
        /// Builds the controls only. The lists and the batch combo stay empty until Init runs.
        /// </summary>
        public DlgRuleSib()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Call once before showing the dialog; the combo items and columns are appended, so a
        /// second call would add them again.
        /// </summary>
        public void Init(Config config, Config.Connection connection, Config.Rule rule)
        {
            _config = config;
            _rule = rule;
            _connection = connection;

            // ObjectType is stored as ":sib:" plus a node Id (see btnOk_Click). The five-character
            // prefix is removed before comparing, so ":sib:42" selects the node whose Id is "42".
            // A value without the prefix is compared as it stands.
            var batchName = rule.ObjectType;
            if (!string.IsNullOrEmpty(batchName) && batchName.StartsWith(":sib:"))
            {
                batchName = batchName.Substring(5);
            }

            // If no node matches, nothing is selected, and UpdateControls leaves OK disabled until
            // the user picks a batch.
            _batches = connection.GetNodes(":sibs");
            foreach (var node in _batches)
            {
                var index = ctlBatches.Items.Add(node.Name);
                if (node.Id == batchName)
                {
                    ctlBatches.SelectedIndex = index;
                }
            }

            // IndexFields
            ctlBatchIndexFields.Columns.Add(GlobalResources.Label, 100, HorizontalAlignment.Left);
            ctlBatchIndexFields.Columns.Add(GlobalResources.Type, 80, HorizontalAlignment.Left);
            // A width of -2 lets the ListView size this last column to the space that is left.
            ctlBatchIndexFields.Columns.Add(GlobalResources.Value, -2, HorizontalAlignment.Left);

            // Variable lists have only key and value columns. LabelEdit lets the user rename a key
            // in place (see ctlVariables_MouseDoubleClick).
            ctlBatchVariables.Columns.Add(GlobalResources.Label, 100, HorizontalAlignment.Left);
            ctlBatchVariables.Columns.Add(GlobalResources.Value, -2, HorizontalAlignment.Left);
            ctlBatchVariables.LabelEdit = true;

            ctlUnitIndexFields.Columns.Add(GlobalResources.Label, 100, HorizontalAlignment.Left);
            ctlUnitIndexFields.Columns.Add(GlobalResources.Type, 80, HorizontalAlignment.Left);
            ctlUnitIndexFields.Columns.Add(GlobalResources.Value, -2, HorizontalAlignment.Left);

            ctlUnitVariables.Columns.Add(GlobalResources.Label, 100, HorizontalAlignment.Left);
            ctlUnitVariables.Columns.Add(GlobalResources.Value, -2, HorizontalAlignment.Left);
            ctlUnitVariables.LabelEdit = true;

            ctlDocumentIndexFields.Columns.Add(GlobalResources.Label, 100, HorizontalAlignment.Left);
            ctlDocumentIndexFields.Columns.Add(GlobalResources.Type, 80, HorizontalAlignment.Left);
            ctlDocumentIndexFields.Columns.Add(GlobalResources.Value, -2, HorizontalAlignment.Left);

            ctlDocumentVariables.Columns.Add(GlobalResources.Label, 100, HorizontalAlignment.Left);
            ctlDocumentVariables.Columns.Add(GlobalResources.Value, -2, HorizontalAlignment.Left);
            ctlDocumentVariables.LabelEdit = true;

            ctlPageIndexFields.Columns.Add(GlobalResources.Label, 100, HorizontalAlignment.Left);
            ctlPageIndexFields.Columns.Add(GlobalResources.Type, 80, HorizontalAlignment.Left);
            ctlPageIndexFields.Columns.Add(GlobalResources.Value, -2, HorizontalAlignment.Left);

            ctlPageVariables.Columns.Add(GlobalResources.Label, 100, HorizontalAlignment.Left);
            ctlPageVariables.Columns.Add(GlobalResources.Value, -2, HorizontalAlignment.Left);
            ctlPageVariables.LabelEdit = true;

            // Fills all four levels, then sets OK's state from the selection made above.
            // UpdateControls is called here because setting SelectedIndex in code does not raise
            // SelectionChangeCommitted.
            EnumIndexFields();
            UpdateControls();
        }

        // IndexFields

        private void EnumIndexFields()
        {
            // Each call also loads that level's variables when its definitions include the
            // variables field.
            ListBatchIndexFields();
            ListUnitIndexFields();
            ListDocumentIndexFields();
            ListPageIndexFields();
        }

        /// <summary>
        /// Rebuilds the batch rows with empty values. The variable list is left alone, because the
        /// clear pass skips ListBatchVariables.
        /// </summary>
        private void ClearBatchIndexFields()
        {
            ListBatchIndexFields(true);
        }

        private void ClearUnitIndexFields()
        {
            ListUnitIndexFields(true);
        }

        private void ClearDocumentIndexFields()
        {
            ListDocumentIndexFields(true);
        }

        private void ClearPageIndexFields()
        {
            ListPageIndexFields(true);
        }

        /// <summary>
        /// Re-fetches the "SIB_BATCH" definitions on every call. Each visible field becomes one
        /// row: the text is the name, the Tag is the field Id, and the first sub-item is the type.
        /// The saved value is found by matching the Id against a rule field's Label. It becomes
        /// both the third sub-item and the item's Name, and btnOk_Click saves the Name. A field
        /// with no saved value gets no third sub-item and keeps an empty Name.
        /// </summary>
        private void ListBatchIndexFields(bool clear = false)
        {
            ctlBatchIndexFields.Items.Clear();
            try
            {
                _indexFields = new System.Collections.Generic.List<IndexField>();
                _indexFields = _connection.GetIndexFields("SIB_BATCH");
                foreach (var field in _indexFields)
                {
                    // Hidden definitions get no row, so they never appear in the list.
                    if (field.Hidden)
                    {
                        continue;
                    }
                    // The variables field is not shown as a row; its presence is what triggers
                    // loading the lower list. A level without it shows none of the rule's
                    // variables.
                    if (field.Id.EndsWith("_BATCH_F_VARIABLES"))
                    {
                        if(clear == false)
                        {
                            ListBatchVariables();
                        }
                        continue;
                    }
                    var label = field.Name;
                    // Required fields are marked twice: "Amount" becomes "Amount*", and the row
                    // uses image 7 (field_special) instead of 6 (field).
                    if (field.Required)
                    {
                        label += "*";
                    }
                    var item = new ListViewItem(label)
                    {
                        Tag = field.Id,
                        ImageIndex = (field.Required ? 7 : 6)
                    };
                    item.SubItems.Add( field.Type);
                    // Only the first rule field with this Label is used.
                    foreach(var f in _rule.Fields)
                    {
                        if(field.Id.Equals(f.Label))
                        {
                            // In clear mode the row keeps its place, but both copies of the value
                            // become empty, and btnOk_Click drops rows whose Name is empty.
                            var value = clear ? "" : f.Value;
                            item.SubItems.Add(value);
                            item.Name = value;
                            break;
                        }
                    }
                    ctlBatchIndexFields.Items.Add(item);
                }
            }
            catch (Exception ex)
            {
                // A failure is only logged, so rows added before it stay in the list.
                Logger.TraceException(ex);
            }
        }

        /// <summary>
        /// Same steps as ListBatchIndexFields, using the "SIB_UNIT" definitions and the
        /// "_UNIT_F_VARIABLES" field.
        /// </summary>
        private void ListUnitIndexFields(bool clear = false)
        {
            ctlUnitIndexFields.Items.Clear();
            try
            {
                _indexFields = new System.Collections.Generic.List<IndexField>();
                _indexFields = _connection.GetIndexFields("SIB_UNIT");
                foreach (var field in _indexFields)
                {
                    if (field.Hidden)
                    {
                        continue;
                    }
                    if (field.Id.EndsWith("_UNIT_F_VARIABLES"))
                    {
                        if (clear == false)
                        {
                            ListUnitVariables();
                        }
                        continue;
                    }
                    var label = field.Name;
                    if (field.Required)
                    {
                        label += "*";
                    }
                    var item = new ListViewItem(label)
                    {
                        Tag = field.Id,
                        ImageIndex = (field.Required ? 7 : 6)
                    };
                    item.SubItems.Add(field.Type);
                    foreach (var f in _rule.Fields)
                    {
                        if (field.Id.Equals(f.Label))
                        {
                            var value = clear ? "" : f.Value;
                            item.SubItems.Add(value);
                            item.Name = value;
                            break;
                        }
                    }
                    ctlUnitIndexFields.Items.Add(item);
                }
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
        }

        /// <summary>
        /// Same steps as ListBatchIndexFields, using the "SIB_DOCUMENT" definitions and the
        /// "_DOCUMENT_F_VARIABLES" field.
        /// </summary>
        private void ListDocumentIndexFields(bool clear = false)
        {
            ctlDocumentIndexFields.Items.Clear();
            try
            {
                _indexFields = new System.Collections.Generic.List<IndexField>();
                _indexFields = _connection.GetIndexFields("SIB_DOCUMENT");
                foreach (var field in _indexFields)
                {
                    if (field.Hidden)
                    {
                        continue;
                    }
                    if (field.Id.EndsWith("_DOCUMENT_F_VARIABLES"))
                    {
                        if (clear == false)
                        {
                            ListDocumentVariables();
                        }
                        continue;
                    }
                    var label = field.Name;
                    if (field.Required)
                    {
                        label += "*";
                    }
                    var item = new ListViewItem(label)
                    {
                        Tag = field.Id,
                        ImageIndex = (field.Required ? 7 : 6)
                    };
                    item.SubItems.Add(field.Type);
                    foreach (var f in _rule.Fields)
                    {
                        if (field.Id.Equals(f.Label))
                        {
                            var value = clear ? "" : f.Value;
                            item.SubItems.Add(value);
                            item.Name = value;
                            break;
                        }
                    }
                    ctlDocumentIndexFields.Items.Add(item);
                }
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
        }

        /// <summary>
        /// Same steps as ListBatchIndexFields, using the "SIB_PAGE" definitions and the
        /// "_PAGE_F_VARIABLES" field.
        /// </summary>
        private void ListPageIndexFields(bool clear = false)
        {
            ctlPageIndexFields.Items.Clear();
            try
            {
                _indexFields = new System.Collections.Generic.List<IndexField>();
                _indexFields = _connection.GetIndexFields("SIB_PAGE");
                foreach (var field in _indexFields)
                {
                    if (field.Hidden)
                    {
                        continue;
                    }
                    if (field.Id.EndsWith("_PAGE_F_VARIABLES"))
                    {
                        if (clear == false)
                        {
                            ListPageVariables();
                        }
                        continue;
                    }
                    var label = field.Name;
                    if (field.Required)
                    {
                        label += "*";
                    }
                    var item = new ListViewItem(label)
                    {
                        Tag = field.Id,
                        ImageIndex = (field.Required ? 7 : 6)
                    };
                    item.SubItems.Add(field.Type);
                    foreach (var f in _rule.Fields)
                    {
                        if (field.Id.Equals(f.Label))
                        {
                            var value = clear ? "" : f.Value;
                            item.SubItems.Add(value);
                            item.Name = value;
                            break;
                        }
                    }
                    ctlPageIndexFields.Items.Add(item);
                }
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
        }

        /// <summary>
        /// Fills the batch variables list from one of two sources. On the first call the cache is
        /// null, and it is built from every rule field whose Label ends with "_BATCH_F_VARIABLES".
        /// Later calls snapshot the rows currently shown, including added rows and renamed keys.
        /// The list is then redrawn from the cache, with every value blanked when clear is true.
        /// </summary>
        private void ListBatchVariables(bool clear = false)
        {
            if (_batchVariables == null)
            {
                _batchVariables = new System.Collections.Generic.List<Base.Field>();
                var fieldBatchVariables = _rule.Fields.FindAll(f => f.Label.EndsWith("_BATCH_F_VARIABLES"));
                foreach(var field in fieldBatchVariables)
                {
                    var keyvalues = field.Value;
                    // Expects the "key#value" form written by btnOk_Click. keyvalue[0] becomes the
                    // label and keyvalue[1] the value, '#' included.
                    var keyvalue = keyvalues.Split(new[] { '#' }, 2);
                    _batchVariables.Add(new Base.Field( keyvalue[0], keyvalue[1]) );
                }
            }
            else
            {
                _batchVariables.Clear();
                foreach (ListViewItem item in ctlBatchVariables.Items)
                {
                    // SubItems[0] is the item text, which is the editable key; SubItems[1] is the
                    // value.
                    _batchVariables.Add(new Base.Field(item.SubItems[0].Text, item.SubItems[1].Text));
                }
            }
            ctlBatchVariables.Items.Clear();
            try
            {
                foreach (var field in _batchVariables)
                {
                    // The Tag ends with "_BATCH_F_VARIABLES", and btnOk_Click saves each row under
                    // its Tag, so the next load finds these rows again.
                    var item = new ListViewItem(field.Label)
                    {
                        Tag = "IM_SIB_BATCH_F_VARIABLES",
                        ImageIndex = 6
                    };
                    // Example: with clear true, a row "Customer" / "ACME" stays as "Customer" with
                    // an empty value, and OK then saves it as "Customer#".
                    if (clear == false)
                    {
                        item.SubItems.Add(field.Value);
                        item.Name = field.Value;
                    }
                    else
                    {
                        item.SubItems.Add("");
                        item.Name = "";
                    }
                    ctlBatchVariables.Items.Add(item);
                }
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
        }

        /// <summary>
        /// Unit counterpart of ListBatchVariables. It reads rule fields ending with
        /// "_UNIT_F_VARIABLES" and tags rows so they are saved back under that suffix.
        /// </summary>
        private void ListUnitVariables(bool clear = false)
        {
            if (_unitVariables == null)
            {
                _unitVariables = new System.Collections.Generic.List<Base.Field>();
                var fieldUnitVariables = _rule.Fields.FindAll(f => f.Label.EndsWith("_UNIT_F_VARIABLES"));
                foreach(var field in fieldUnitVariables)
                {
                    var keyvalues = field.Value;
                    // A stored "Customer#ACME" gives the key "Customer" and the value "ACME".
                    var keyvalue = keyvalues.Split(new[] { '#' }, 2);
                    _unitVariables.Add(new Base.Field( keyvalue[0], keyvalue[1]) );
                }
            }
            else
            {
                _unitVariables.Clear();
                foreach (ListViewItem item in ctlUnitVariables.Items)
                {
                    _unitVariables.Add(new Base.Field(item.SubItems[0].Text, item.SubItems[1].Text));
                }
            }
            ctlUnitVariables.Items.Clear();
            try
            {
                foreach (var field in _unitVariables)
                {
                    var item = new ListViewItem(field.Label)
                    {
                        Tag = "IM_SIB_UNIT_F_VARIABLES",
                        ImageIndex = 6
                    };
                    if (clear == false)
                    {
                        item.SubItems.Add(field.Value);
                        item.Name = field.Value;
                    }
                    else
                    {
                        item.SubItems.Add("");
                        item.Name = "";
                    }
                    ctlUnitVariables.Items.Add(item);
                }
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
        }

        /// <summary>
        /// Document counterpart of ListBatchVariables, keyed on the "_DOCUMENT_F_VARIABLES" suffix.
        /// </summary>
        private void ListDocumentVariables(bool clear = false)
        {
            if (_documentVariables == null)
            {
                _documentVariables = new System.Collections.Generic.List<Base.Field>();
                var fieldDocumentVariables = _rule.Fields.FindAll(f => f.Label.EndsWith("_DOCUMENT_F_VARIABLES"));
                foreach(var field in fieldDocumentVariables)
                {
                    var keyvalues = field.Value;
                    var keyvalue = keyvalues.Split(new[] { '#' }, 2);
                    _documentVariables.Add(new Base.Field( keyvalue[0], keyvalue[1]) );
                }
            }
            else
            {
                _documentVariables.Clear();
                foreach (ListViewItem item in ctlDocumentVariables.Items)
                {
                    _documentVariables.Add(new Base.Field(item.SubItems[0].Text, item.SubItems[1].Text));
                }
            }
            ctlDocumentVariables.Items.Clear();
            try
            {
                foreach (var field in _documentVariables)
                {
                    var item = new ListViewItem(field.Label)
                    {
                        Tag = "IM_SIB_DOCUMENT_F_VARIABLES",
                        ImageIndex = 6
                    };
                    if (clear == false)
                    {
                        item.SubItems.Add(field.Value);
                        item.Name = field.Value;
                    }
                    else
                    {
                        item.SubItems.Add("");
                        item.Name = "";
                    }
                    ctlDocumentVariables.Items.Add(item);
                }
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
        }

        /// <summary>
        /// Page counterpart of ListBatchVariables, keyed on the "_PAGE_F_VARIABLES" suffix.
        /// </summary>
        private void ListPageVariables(bool clear = false)
        {
            if (_pageVariables == null)
            {
                _pageVariables = new System.Collections.Generic.List<Base.Field>();
                var fieldPageVariables = _rule.Fields.FindAll(f => f.Label.EndsWith("_PAGE_F_VARIABLES"));
                foreach(var field in fieldPageVariables)
                {
                    var keyvalues = field.Value;
                    var keyvalue = keyvalues.Split(new[] { '#' }, 2);
                    _pageVariables.Add(new Base.Field( keyvalue[0], keyvalue[1]) );
                }
            }
            else
            {
                _pageVariables.Clear();
                foreach (ListViewItem item in ctlPageVariables.Items)
                {
                    _pageVariables.Add(new Base.Field(item.SubItems[0].Text, item.SubItems[1].Text));
                }
            }
            ctlPageVariables.Items.Clear();
            try
            {
                foreach (var field in _pageVariables)
                {
                    var item = new ListViewItem(field.Label)
                    {
                        Tag = "IM_SIB_PAGE_F_VARIABLES",
                        ImageIndex = 6
                    };
                    if (clear == false)
                    {
                        item.SubItems.Add(field.Value);
                        item.Name = field.Value;
                    }
                    else
                    {
                        item.SubItems.Add("");
                        item.Name = "";
                    }
                    ctlPageVariables.Items.Add(item);
                }
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
        }

        private void UpdateControls()
        {
            // SelectedIndex is -1 while no batch is chosen, so OK is enabled only once one is.
            var index = ctlBatches.SelectedIndex;
            btnOk.Enabled = index > -1;
        }

        //IndexFields

        private ListView GetCtlIndexFields( object sender )
        {
            // The sender is either the ListView, for mouse events, or a MenuItem of the shared
            // menu, whose SourceControl is the list that was passed to contextMenu.Show.
            var ctl = sender as ListView;
            if(ctl == null)
            {
                var item = sender as MenuItem;
                var menu = item?.GetContextMenu();
                if(menu != null)
                {
                    ctl = menu.SourceControl as ListView;
                }
            }
            if(ctl != null)
            {
                // The name switch returns only one of the four index-field lists. A menu shown
                // over a variables list therefore yields null here, and the handlers do nothing.
                switch(ctl.Name)
                {
                    case "ctlBatchIndexFields":
                        return ctlBatchIndexFields;
                    case "ctlUnitIndexFields":
                        return ctlUnitIndexFields;
                    case "ctlDocumentIndexFields":
                        return ctlDocumentIndexFields;
                    case "ctlPageIndexFields":
                        return ctlPageIndexFields;
                }
            }
            return null;
        }

        private void btnClearBatchIndexFields_Click(object sender, EventArgs e)
        {
            ClearBatchIndexFields();
        }

        private void btnClearUnitIndexFields_Click(object sender, EventArgs e)
        {
            ClearUnitIndexFields();
        }

        private void btnClearDocumentIndexFields_Click(object sender, EventArgs e)
        {
            ClearDocumentIndexFields();
        }

        private void btnClearPageIndexFields_Click(object sender, EventArgs e)
        {
            ClearPageIndexFields();
        }

        /// <summary>
        /// Rebuilds the shared menu on each right-button release. It holds Open, a separator, three
        /// fixed sources tagged 0, one entry for each field of every configured type tagged 1,
        /// another separator, and Clear. With two types of three fields each, that is 13 entries.
        /// </summary>
        private void ctlIndexFields_MouseUp(object sender, MouseEventArgs e)
        {
            var ctl = GetCtlIndexFields(sender);
            if (ctl == null)
            {
                return;
            }
            try
            {
                // The menu is built only for the right button; other releases return early.
                if (e.Button != MouseButtons.Right)
                {
                    return;
                }
                // e.X and e.Y are relative to the list, which is the control Show positions the
                // menu against.
                var point = new Point(e.X, e.Y);

                contextMenu.MenuItems.Clear();
                MenuItem menuItem;
                menuItem = new MenuItem(GlobalResources.OpenEllipsis, menuItemIndexFields_Open);
                contextMenu.MenuItems.Add(menuItem);

                menuItem = new MenuItem("-");
                contextMenu.MenuItems.Add(menuItem);

                menuItem = new MenuItem("name + extension")
                {
                    Tag = 0,
                    Enabled = true
                };
                contextMenu.MenuItems.Add(menuItem);
                menuItem.Click += menuItemIndexFields_Click;

                menuItem = new MenuItem("filename")
                {
                    Tag = 0,
                    Enabled = true
                };
                contextMenu.MenuItems.Add(menuItem);
                menuItem.Click += menuItemIndexFields_Click;

                menuItem = new MenuItem("filepath")
                {
                    Tag = 0,
                    Enabled = true
                };
                contextMenu.MenuItems.Add(menuItem);
                menuItem.Click += menuItemIndexFields_Click;

                foreach (var type in _config.Types)
                {
                    foreach (var field in type.Fields)
                    {
                        menuItem = new MenuItem(type.Name + "." + field.Label)
                        {
                            Tag = 1,
                            Enabled = true
                        };
                        contextMenu.MenuItems.Add(menuItem);
                        menuItem.Click += menuItemIndexFields_Click;
                    }
                }

                menuItem = new MenuItem("-");
                contextMenu.MenuItems.Add(menuItem);

                menuItem = new MenuItem(GlobalResources.ClearEllipsis, menuItemIndexFields_Clear);
                contextMenu.MenuItems.Add(menuItem);

                contextMenu.Show(ctl, point);
            }
            catch (Exception x)
            {
                Logger.TraceException(x);
            }
        }

        /// <summary>
        /// Opens DlgScripting with the row's current script, its Name, as the starting text. On OK
        /// the row is replaced by a copy that carries dlg.Value as both its Name and its third
        /// sub-item, and keeps the type in SubItems[1]. On Cancel the row is unchanged.
        /// </summary>
        private void menuItemIndexFields_Open(object sender, EventArgs e)
        {
            var ctl = GetCtlIndexFields(sender);
            if (ctl == null)
            {
                return;
            }
            try
            {
                // MultiSelect is off, so SelectedItems[0] is the only selected row; with no
                // selection nothing happens.
                if (ctl.SelectedItems.Count < 1)
                {
                    return;
                }
                int index = ctl.SelectedItems[0].Index;

                var script = ctl.SelectedItems[0].Name;
                var dlg = new DlgScripting();
                dlg.Init(_config, script);
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    var item = new ListViewItem
                    {
                         Tag = ctl.SelectedItems[0].Tag,
                        Text = ctl.SelectedItems[0].Text,
                        Name = dlg.Value,
                        ImageIndex = ctl.SelectedItems[0].ImageIndex
                    };
                    item.SubItems.Add(ctl.SelectedItems[0].SubItems[1].Text);
                    item.SubItems.Add(dlg.Value);
                    // Removing and then inserting at the same index keeps the row order in which
                    // btnOk_Click saves.
                    ctl.Items.RemoveAt(index);
                    ctl.Items.Insert(index, item);
                }
            }
            catch (Exception x)
            {
                Logger.TraceException(x);
            }
        }

        /// <summary>
        /// Writes the chosen source as the row's script, in the same two places Open uses.
        /// </summary>
        private void menuItemIndexFields_Click(object sender, EventArgs e)
        {
            var ctl = GetCtlIndexFields(sender);
            if (ctl == null)
            {
                return;
            }
            try
            {
                if (ctl.SelectedItems.Count < 1)
                {
                    return;
                }
                int index = ctl.SelectedItems[0].Index;

                var menuItem = (MenuItem)sender;

                string Script;
                // The cast unboxes the int Tag set when the menu was built. Tag 1 entries become a
                // lookup, so "Invoice.Number" gives fields["Invoice.Number"]. Tag 0 entries such
                // as "filename" are used exactly as written.
                if ( (int)menuItem.Tag > 0 )
                {
                    Script = "fields[\"" + menuItem.Text + "\"]";
                }
                else
                {
                    Script = menuItem.Text;
                }
                var item = new ListViewItem
                {
                    Tag = ctl.SelectedItems[0].Tag,
                    Text = ctl.SelectedItems[0].Text,
                    Name = Script,
                    ImageIndex = ctl.SelectedItems[0].ImageIndex
                };
                item.SubItems.Add(ctl.SelectedItems[0].SubItems[1].Text);
                item.SubItems.Add(Script);
                ctl.Items.RemoveAt(index);
                ctl.Items.Insert(index, item);
            }
            catch (Exception x)
            {
                Logger.TraceException(x);
            }
        }
        
        /// <summary>
        /// Replaces the row with one whose Name is empty and which has no value sub-item.
        /// btnOk_Click then skips it, so the rule loses that field's value.
        /// </summary>
        private void menuItemIndexFields_Clear(object sender, EventArgs e)
        {
            var ctl = GetCtlIndexFields(sender);
            if (ctl == null)
            {
                return;
            }
            try
            {
                if (ctl.SelectedItems.Count < 1)
                {
                    return;
                }
                int index = ctl.SelectedItems[0].Index;

                var item = new ListViewItem
                {
                    Tag = ctl.SelectedItems[0].Tag,
                    Text = ctl.SelectedItems[0].Text,
                    Name = "",
                    ImageIndex = ctl.SelectedItems[0].ImageIndex
                };
                item.SubItems.Add(ctl.SelectedItems[0].SubItems[1].Text);
                ctl.Items.RemoveAt(index);
                ctl.Items.Insert(index, item);
            }
            catch (Exception x)
            {
                Logger.TraceException(x);
            }
        }

        // Variables

        private void btnAddBatchVariable_Click(object sender, EventArgs e)
        {
            // add item to ListView
            var item = new ListViewItem("new item")
            {
                Tag = "IM_SIB_BATCH_F_VARIABLES",
                ImageIndex = 6
            };
            // The new row has the key "new item" and an empty value. If left unedited, OK saves it
            // as "new item#".
            item.SubItems.Add("");
            item.Name = "";
            ctlBatchVariables.Items.Add(item);            
        }

        /// <summary>
        /// Removes the first selected row, which is the only one because MultiSelect is off. The
        /// rule changes only when OK saves.
        /// </summary>
        private void btnDeleteBatchVariable_Click(object sender, EventArgs e)
        {            
            var selected = ctlBatchVariables.SelectedIndices.Count;
            if (selected < 1)
            {
                return;
            }
            var index = ctlBatchVariables.SelectedIndices[0];
            ctlBatchVariables.Items.RemoveAt(index);
        }

        /// <summary>
        /// Blanks every value but keeps the keys (see ListBatchVariables).
        /// </summary>
        private void btnClearBatchVariables_Click(object sender, EventArgs e)
        {
            ListBatchVariables(true);
        }

        /// <summary>
        /// Same as the batch Add, but the row is tagged for the unit level, so OK saves it under
        /// the unit variables label.
        /// </summary>
        private void btnAddUnitVariable_Click(object sender, EventArgs e)
        {
            // add item to ListView
            var item = new ListViewItem("new item")
            {
                Tag = "IM_SIB_UNIT_F_VARIABLES",
                ImageIndex = 6
            };
            item.SubItems.Add("");
            item.Name = "";
            ctlUnitVariables.Items.Add(item);
        }

        private void btnDeleteUnitVariable_Click(object sender, EventArgs e)
        {
            var selected = ctlUnitVariables.SelectedIndices.Count;
            if (selected < 1)
            {
                return;
            }
            var index = ctlUnitVariables.SelectedIndices[0];
            ctlUnitVariables.Items.RemoveAt(index);
        }

        private void btnClearUnitVariables_Click(object sender, EventArgs e)
        {
            ListUnitVariables(true);
        }

        /// <summary>
        /// Document counterpart of btnAddBatchVariable_Click.
        /// </summary>
        private void btnAddDocumentVariable_Click(object sender, EventArgs e)
        {
            // add item to ListView
            var item = new ListViewItem("new item")
            {
                Tag = "IM_SIB_DOCUMENT_F_VARIABLES",
                ImageIndex = 6
            };
            item.SubItems.Add("");
            item.Name = "";
            ctlDocumentVariables.Items.Add(item);
        }

        private void btnDeleteDocumentVariable_Click(object sender, EventArgs e)
        {
            var selected = ctlDocumentVariables.SelectedIndices.Count;
            if (selected < 1)
            {
                return;
            }
            var index = ctlDocumentVariables.SelectedIndices[0];
            ctlDocumentVariables.Items.RemoveAt(index);
        }

        private void btnClearDocumentVariables_Click(object sender, EventArgs e)
        {
            ListDocumentVariables(true);
        }

        /// <summary>
        /// Page counterpart of btnAddBatchVariable_Click.
        /// </summary>
        private void btnAddPageVariable_Click(object sender, EventArgs e)
        {
            // add item to ListView
            var item = new ListViewItem("new item")
            {
                Tag = "IM_SIB_PAGE_F_VARIABLES",
                ImageIndex = 6
            };
            item.SubItems.Add("");
            item.Name = "";
            ctlPageVariables.Items.Add(item);
        }

        private void btnDeletePageVariable_Click(object sender, EventArgs e)
        {
            var selected = ctlPageVariables.SelectedIndices.Count;
            if (selected < 1)
            {
                return;
            }
            var index = ctlPageVariables.SelectedIndices[0];
            ctlPageVariables.Items.RemoveAt(index);
        }

        private void btnClearPageVariables_Click(object sender, EventArgs e)
        {
            ListPageVariables(true);
        }


        /// <summary>
        /// Mirror of GetCtlIndexFields for the four variable lists. For an index-field list it
        /// returns null.
        /// </summary>
        private ListView GetCtlVariables(object sender)
        {
            var ctl = sender as ListView;
            if (ctl == null)
            {
                var item = sender as MenuItem;
                var menu = item?.GetContextMenu();
                if (menu != null)
                {
                    ctl = menu.SourceControl as ListView;
                }
            }
            if (ctl != null)
            {
                switch (ctl.Name)
                {
                    case "ctlBatchVariables":
                        return ctlBatchVariables;
                    case "ctlUnitVariables":
                        return ctlUnitVariables;
                    case "ctlDocumentVariables":
                        return ctlDocumentVariables;
                    case "ctlPageVariables":
                        return ctlPageVariables;
                }
            }
            return null;
        }

        private void ctlVariables_BeforeLabelEdit(object sender, LabelEditEventArgs e)
        {
            // Allows every key edit to start.
            e.CancelEdit = false;
        }

        /// <summary>
        /// Left empty: the ListView commits the edited text itself, and that text is SubItems[0],
        /// the key OK saves.
        /// </summary>
        private void ctlVariables_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
        }

        /// <summary>
        /// A double-click edits only the key in place. The value is changed through the context
        /// menu.
        /// </summary>
        private void ctlVariables_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            var ctl = GetCtlVariables(sender);
            if (ctl == null)
            {
                return;
            }
            if (ctl.SelectedItems.Count < 1)
            {
                return;
            }
            int index = ctl.SelectedItems[0].Index;
            // BeginEdit works only because Init set LabelEdit on these lists.
            ctl.Items[index].BeginEdit();
        }

        /// <summary>
        /// Builds a shorter menu than the index-field one: Open, a separator, "name" tagged 0, then
        /// one entry tagged 1 for each field of every configured type. It has no Clear entry;
        /// values are blanked with the Clear button instead.
        /// </summary>
        private void ctlVariables_MouseUp(object sender, MouseEventArgs e)
        {
            var ctl = GetCtlVariables(sender);
            if (ctl == null)
            {
                return;
            }
            try
            {
                if (e.Button != MouseButtons.Right)
                {
                    return;
                }
                var point = new Point(e.X, e.Y);

                contextMenu.MenuItems.Clear();
                MenuItem menuItem;
                menuItem = new MenuItem(GlobalResources.OpenEllipsis, menuItemVariables_Open);
                contextMenu.MenuItems.Add(menuItem);

                menuItem = new MenuItem("-");
                contextMenu.MenuItems.Add(menuItem);

                menuItem = new MenuItem("name")
                {
                    Tag = 0,
                    Enabled = true
                };
                contextMenu.MenuItems.Add(menuItem);
                menuItem.Click += menuItemVariables_Click;

                foreach (var type in _config.Types)
                {
                    foreach (var field in type.Fields)
                    {
                        menuItem = new MenuItem(type.Name + "." + field.Label)
                        {
                            Tag = 1,
                            Enabled = true
                        };
                        contextMenu.MenuItems.Add(menuItem);
                        menuItem.Click += menuItemVariables_Click;
                    }
                }

                contextMenu.Show(ctl, point);
            }
            catch (Exception x)
            {
                Logger.TraceException(x);
            }
        }

        private void menuItemVariables_Open(object sender, EventArgs e)
        {
            var ctl = GetCtlVariables(sender);
            if (ctl == null)
            {
                return;
            }
            try
            {
                if (ctl.SelectedItems.Count < 1)
                {
                    return;
                }
                int index = ctl.SelectedItems[0].Index;
                // The row's Name is passed as the starting script. Name is not updated when a
                // value is chosen, so it may differ from the value shown.
                var script = ctl.SelectedItems[0].Name;
                var dlg = new DlgScripting();
                dlg.Init(_config, script);
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    var item = new ListViewItem
                    {
                        Tag = ctl.SelectedItems[0].Tag,
                        Text = ctl.SelectedItems[0].Text,
                        Name = ctl.SelectedItems[0].Name,
                        ImageIndex = ctl.SelectedItems[0].ImageIndex
                    };
                    // A variable row has two cells, key and value, so the value is the single
                    // sub-item added after the key. That is SubItems[1], which OK saves.
                    item.SubItems.Add(dlg.Value);
                    ctl.Items.RemoveAt(index);
                    ctl.Items.Insert(index, item);
                }
            }
            catch (Exception x)
            {
                Logger.TraceException(x);
            }
        }

        /// <summary>
        /// Uses the same Tag rule as the index-field menu: "name" is used as written, while
        /// "Invoice.Number" becomes fields["Invoice.Number"]. The result goes into the value cell,
        /// and Name is copied unchanged.
        /// </summary>
        private void menuItemVariables_Click(object sender, EventArgs e)
        {
            var ctl = GetCtlVariables(sender);
            if (ctl == null)
            {
                return;
            }
            try
            {
                if (ctl.SelectedItems.Count < 1)
                {
                    return;
                }
                int index = ctl.SelectedItems[0].Index;
                var menuItem = (MenuItem)sender;

                string Script;
                if ((int)menuItem.Tag > 0)
                {
                    Script = "fields[\"" + menuItem.Text + "\"]";
                }
                else
                {
                    Script = menuItem.Text;
                }
                var item = new ListViewItem
                {
                    Tag = ctl.SelectedItems[0].Tag,
                    Text = ctl.SelectedItems[0].Text,
                    Name = ctl.SelectedItems[0].Name,
                    ImageIndex = ctl.SelectedItems[0].ImageIndex
                };
                item.SubItems.Add(Script);
                ctl.Items.RemoveAt(index);
                ctl.Items.Insert(index, item);
            }
            catch (Exception x)
            {
                Logger.TraceException(x);
            }
        }


        // behavior buttons

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Closes without writing ObjectType or the rule fields.
            Dispose();
        }

        /// <summary>
        /// Rewrites the rule from the eight lists, level by level in the order batch, unit,
        /// document, page, with index fields before variables at each level. ObjectType is written
        /// only when a batch is selected. The rule object passed to Init carries the result.
        /// </summary>
        private void btnOk_Click(object sender, EventArgs e)
        {
            var index = ctlBatches.SelectedIndex;
            if(index > -1)
            {
                _rule.ObjectType = ":sib:" + _batches[index].Id;
            }
            // Because the fields are rebuilt only from the rows, a rule field with no row here,
            // such as one for a hidden definition, does not survive the save.
            _rule.Fields.Clear();

            foreach (ListViewItem item in ctlBatchIndexFields.Items)
            {
                // Tag is the definition Id, which is the Label that List*IndexFields matches on
                // the next load. Name holds the script.
                var label = (string)item.Tag;
                var value = item.Name;
                // An empty Name means no value, so cleared rows and rows never set are not saved.
                if (value.Length > 0)
                {
                    _rule.Fields.Add(new Base.Field(label, value));
                }
            }
            foreach (ListViewItem item in ctlBatchVariables.Items)
            {
                var label = (string)item.Tag;
                // Saved as "key#value" under the level's variables label, so key "Customer" with
                // value "ACME" gives "Customer#ACME". The '#' keeps the length above zero, so
                // every row is saved, even one with an empty key and value. A key that holds '#'
                // reads back split at its first '#': key "a#b" with value "c" is stored as "a#b#c"
                // and reloads as key "a", value "b#c".
                var value = item.SubItems[0].Text + "#" + item.SubItems[1].Text;
                if (value.Length > 0)
                {
                    _rule.Fields.Add(new Base.Field(label, value));
                }
            }

            // The unit, document and page lists below follow the same two patterns as the batch
            // lists.
            foreach (ListViewItem item in ctlUnitIndexFields.Items)
            {
                var label = (string)item.Tag;
                var value = item.Name;
                if (value.Length > 0)
                {
                    _rule.Fields.Add(new Base.Field(label, value));
                }
            }
            foreach (ListViewItem item in ctlUnitVariables.Items)
            {
                var label = (string)item.Tag;
                var value = item.SubItems[0].Text + "#" + item.SubItems[1].Text;
                if (value.Length > 0)
                {
                    _rule.Fields.Add(new Base.Field(label, value));
                }
            }
            
            foreach (ListViewItem item in ctlDocumentIndexFields.Items)
            {
                var label = (string)item.Tag;
                var value = item.Name;
                if (value.Length > 0)
                {
                    _rule.Fields.Add(new Base.Field(label, value));
                }
            }
            foreach (ListViewItem item in ctlDocumentVariables.Items)
            {
                var label = (string)item.Tag;
                var value = item.SubItems[0].Text + "#" + item.SubItems[1].Text;
                if (value.Length > 0)
                {
                    _rule.Fields.Add(new Base.Field(label, value));
                }
            }

            foreach (ListViewItem item in ctlPageIndexFields.Items)
            {
                var label = (string)item.Tag;
                var value = item.Name;
                if (value.Length > 0)
                {
                    _rule.Fields.Add(new Base.Field(label, value));
                }
            }
            foreach (ListViewItem item in ctlPageVariables.Items)
            {
                var label = (string)item.Tag;
                var value = item.SubItems[0].Text + "#" + item.SubItems[1].Text;
                if (value.Length > 0)
                {
                    _rule.Fields.Add(new Base.Field(label, value));
                }
            }

            // Only this path sets DialogResult to OK.
            DialogResult = DialogResult.OK;
            Dispose();
        }

        /// <summary>
        /// Wired to ctlBatches. SelectionChangeCommitted fires only for choices the user makes, not
        /// for SelectedIndex set in code.
        /// </summary>
        private void ctlObjectTypes_SelectionChangeCommitted(object sender, EventArgs e)
        {
            UpdateControls();
        }

        /// <summary>
        /// Disposes the designer container, which owns imageList1, and then the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out two levels of tabs: a general page with the batch combo, and a fields page with
        /// one tab per level, each holding the same seven controls. All handlers are attached here.
        /// The four index lists share ctlIndexFields_MouseUp, and the four variable lists share the
        /// ctlVariables handlers, which is why those handlers find their list through GetCtl*.
        /// Every list has MultiSelect off and uses imageList1, whose entries 6 and 7 are the field
        /// images the code assigns.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(DlgRuleSib));
            btnOk = new Button();
            btnCancel = new Button();
            contextMenu = new ContextMenu();
            tabControl1 = new TabControl();
            tabPage1 = new TabPage();
            lblJobs = new System.Windows.Forms.Label();
            ctlBatches = new ComboBox();
            tabPage2 = new TabPage();
            tabControl2 = new TabControl();
            tabPage3 = new TabPage();
            lblBatchVariables = new System.Windows.Forms.Label();
            btnDeleteBatchVariable = new Button();
            btnAddBatchVariable = new Button();
            ctlBatchVariables = new ListView();
            imageList1 = new ImageList(components);
            btnClearBatchVariables = new Button();
            ctlBatchIndexFields = new ListView();
            btnClearBatchIndexFields = new Button();
            tabPage4 = new TabPage();
            lblUnitVariables = new System.Windows.Forms.Label();
            btnDeleteUnitVariable = new Button();
            btnAddUnitVariable = new Button();
            ctlUnitVariables = new ListView();
            btnClearUnitVariables = new Button();
            ctlUnitIndexFields = new ListView();
            btnClearUnitIndexFields = new Button();
            tabPage5 = new TabPage();
            lblDocumentVariables = new System.Windows.Forms.Label();
            btnDeleteDocumentVariable = new Button();
            btnAddDocumentVariable = new Button();
            ctlDocumentVariables = new ListView();
            btnClearDocumentVariables = new Button();
            ctlDocumentIndexFields = new ListView();
            btnClearDocumentIndexFields = new Button();
            tabPage6 = new TabPage();
            lblPageVariables = new System.Windows.Forms.Label();
            btnDeletePageVariable = new Button();
            btnAddPageVariable = new Button();
            ctlPageVariables = new ListView();
            btnClearPageVariables = new Button();
            ctlPageIndexFields = new ListView();
            btnClearPageIndexFields = new Button();
            tabControl1.SuspendLayout();
            tabPage1.SuspendLayout();
            tabPage2.SuspendLayout();
            tabControl2.SuspendLayout();
            tabPage3.SuspendLayout();
            tabPage4.SuspendLayout();
            tabPage5.SuspendLayout();
            tabPage6.SuspendLayout();
            SuspendLayout();
            // btnOk
            btnOk.Location = new Point(351, 476);
            btnOk.Name = "btnOk";
            btnOk.Size = new Size(75, 23);
            btnOk.TabIndex = 7;
            btnOk.Text = "OK";
            btnOk.UseVisualStyleBackColor = true;
            btnOk.Click += btnOk_Click;
            // btnCancel
            btnCancel.Location = new Point(432, 476);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(75, 23);
            btnCancel.TabIndex = 8;
            btnCancel.Text = "Cancel";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += btnCancel_Click;
            // tabControl1
            tabControl1.Controls.Add(tabPage1);
            tabControl1.Controls.Add(tabPage2);
            tabControl1.Location = new Point(12, 12);
            tabControl1.Name = "tabControl1";
            tabControl1.SelectedIndex = 0;
            tabControl1.Size = new Size(495, 458);
            tabControl1.TabIndex = 12;
            // tabPage1
            tabPage1.Controls.Add(lblJobs);
            tabPage1.Controls.Add(ctlBatches);
            tabPage1.Location = new Point(4, 22);
            tabPage1.Name = "tabPage1";
            tabPage1.Padding = new Padding(3);
            tabPage1.Size = new Size(487, 432);
            tabPage1.TabIndex = 0;
            tabPage1.Text = "Generalities";
            tabPage1.UseVisualStyleBackColor = true;
            // lblJobs
            lblJobs.Location = new Point(6, 9);
            lblJobs.Name = "lblJobs";
            lblJobs.Size = new Size(62, 14);
            lblJobs.TabIndex = 22;
            lblJobs.Text = "Import Job";
            // ctlBatches
            ctlBatches.DropDownStyle = ComboBoxStyle.DropDownList;
            ctlBatches.FormattingEnabled = true;
            ctlBatches.Location = new Point(74, 6);
            ctlBatches.Name = "ctlBatches";
            ctlBatches.Size = new Size(280, 21);
            ctlBatches.TabIndex = 10;
            ctlBatches.SelectionChangeCommitted += ctlObjectTypes_SelectionChangeCommitted;
            // tabPage2
            tabPage2.Controls.Add(tabControl2);
            tabPage2.Location = new Point(4, 22);
            tabPage2.Name = "tabPage2";
            tabPage2.Size = new Size(487, 432);
            tabPage2.TabIndex = 1;
            tabPage2.Text = "Fields";
            tabPage2.UseVisualStyleBackColor = true;
            // tabControl2
            tabControl2.Controls.Add(tabPage3);
            tabControl2.Controls.Add(tabPage4);
            tabControl2.Controls.Add(tabPage5);
            tabControl2.Controls.Add(tabPage6);
            tabControl2.Location = new Point(3, 3);
            tabControl2.Name = "tabControl2";
            tabControl2.SelectedIndex = 0;
            tabControl2.Size = new Size(481, 426);
            tabControl2.TabIndex = 0;
            // tabPage3
            tabPage3.Controls.Add(lblBatchVariables);
            tabPage3.Controls.Add(btnDeleteBatchVariable);
            tabPage3.Controls.Add(btnAddBatchVariable);
            tabPage3.Controls.Add(ctlBatchVariables);
            tabPage3.Controls.Add(btnClearBatchVariables);
            tabPage3.Controls.Add(ctlBatchIndexFields);
            tabPage3.Controls.Add(btnClearBatchIndexFields);
            tabPage3.Location = new Point(4, 22);
            tabPage3.Name = "tabPage3";
            tabPage3.Padding = new Padding(3);
            tabPage3.Size = new Size(473, 400);
            tabPage3.TabIndex = 0;
            tabPage3.Text = "Batch";
            tabPage3.UseVisualStyleBackColor = true;
            // lblBatchVariables
            lblBatchVariables.AutoSize = true;
            lblBatchVariables.Location = new Point(6, 193);
            lblBatchVariables.Name = "lblBatchVariables";
            lblBatchVariables.Size = new Size(50, 13);
            lblBatchVariables.TabIndex = 42;
            lblBatchVariables.Text = "Variables";
            // btnDeleteBatchVariable
            btnDeleteBatchVariable.Location = new Point(87, 371);
            btnDeleteBatchVariable.Name = "btnDeleteBatchVariable";
            btnDeleteBatchVariable.Size = new Size(75, 23);
            btnDeleteBatchVariable.TabIndex = 41;
            btnDeleteBatchVariable.Text = "Delete";
            btnDeleteBatchVariable.UseVisualStyleBackColor = true;
            btnDeleteBatchVariable.Click += btnDeleteBatchVariable_Click;
            // btnAddBatchVariable
            btnAddBatchVariable.Location = new Point(6, 371);
            btnAddBatchVariable.Name = "btnAddBatchVariable";
            btnAddBatchVariable.Size = new Size(75, 23);
            btnAddBatchVariable.TabIndex = 40;
            btnAddBatchVariable.Text = "Add";
            btnAddBatchVariable.UseVisualStyleBackColor = true;
            btnAddBatchVariable.Click += btnAddBatchVariable_Click;
            // ctlBatchVariables
            ctlBatchVariables.FullRowSelect = true;
            ctlBatchVariables.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            ctlBatchVariables.Location = new Point(6, 209);
            ctlBatchVariables.MultiSelect = false;
            ctlBatchVariables.Name = "ctlBatchVariables";
            ctlBatchVariables.Size = new Size(461, 156);
            ctlBatchVariables.SmallImageList = imageList1;
            ctlBatchVariables.TabIndex = 38;
            ctlBatchVariables.UseCompatibleStateImageBehavior = false;
            ctlBatchVariables.View = View.Details;
            ctlBatchVariables.AfterLabelEdit += ctlVariables_AfterLabelEdit;
            ctlBatchVariables.BeforeLabelEdit += ctlVariables_BeforeLabelEdit;
            ctlBatchVariables.MouseDoubleClick += ctlVariables_MouseDoubleClick;
            ctlBatchVariables.MouseUp += ctlVariables_MouseUp;
            // imageList1
            imageList1.ImageStream = (ImageListStreamer)resources.GetObject("imageList1.ImageStream");
            imageList1.TransparentColor = Color.Lime;
            imageList1.Images.SetKeyName(0, "ruleset_16x16.bmp");
            imageList1.Images.SetKeyName(1, "cabinet_16x16.bmp");
            imageList1.Images.SetKeyName(2, "folder_closed_16x16.bmp");
            imageList1.Images.SetKeyName(3, "folder_open_16x16.bmp");
            imageList1.Images.SetKeyName(4, "document_16x16.bmp");
            imageList1.Images.SetKeyName(5, "file_16x16.bmp");
            imageList1.Images.SetKeyName(6, "field_16x16.bmp");
            imageList1.Images.SetKeyName(7, "field_special_16x16.bmp");
            // btnClearBatchVariables
            btnClearBatchVariables.Location = new Point(392, 371);
            btnClearBatchVariables.Name = "btnClearBatchVariables";
            btnClearBatchVariables.Size = new Size(75, 23);
            btnClearBatchVariables.TabIndex = 39;
            btnClearBatchVariables.Text = "Clear";
            btnClearBatchVariables.UseVisualStyleBackColor = true;
            btnClearBatchVariables.Click += btnClearBatchVariables_Click;
            // ctlBatchIndexFields
            ctlBatchIndexFields.FullRowSelect = true;
            ctlBatchIndexFields.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            ctlBatchIndexFields.Location = new Point(6, 6);
            ctlBatchIndexFields.MultiSelect = false;
            ctlBatchIndexFields.Name = "ctlBatchIndexFields";
            ctlBatchIndexFields.Size = new Size(461, 150);
            ctlBatchIndexFields.SmallImageList = imageList1;
            ctlBatchIndexFields.TabIndex = 3;
            ctlBatchIndexFields.UseCompatibleStateImageBehavior = false;
            ctlBatchIndexFields.View = View.Details;
            ctlBatchIndexFields.MouseUp += ctlIndexFields_MouseUp;
            // btnClearBatchIndexFields
            btnClearBatchIndexFields.Location = new Point(401, 162);
            btnClearBatchIndexFields.Name = "btnClearBatchIndexFields";
            btnClearBatchIndexFields.Size = new Size(66, 23);
            btnClearBatchIndexFields.TabIndex = 4;
            btnClearBatchIndexFields.Text = "Clear";
            btnClearBatchIndexFields.UseVisualStyleBackColor = true;
            btnClearBatchIndexFields.Click += btnClearBatchIndexFields_Click;
            // tabPage4
            tabPage4.Controls.Add(lblUnitVariables);
            tabPage4.Controls.Add(btnDeleteUnitVariable);
            tabPage4.Controls.Add(btnAddUnitVariable);
            tabPage4.Controls.Add(ctlUnitVariables);
            tabPage4.Controls.Add(btnClearUnitVariables);
            tabPage4.Controls.Add(ctlUnitIndexFields);
            tabPage4.Controls.Add(btnClearUnitIndexFields);
            tabPage4.Location = new Point(4, 22);
            tabPage4.Name = "tabPage4";
            tabPage4.Padding = new Padding(3);
            tabPage4.Size = new Size(473, 400);
            tabPage4.TabIndex = 1;
            tabPage4.Text = "Unit";
            tabPage4.UseVisualStyleBackColor = true;
            // lblUnitVariables
            lblUnitVariables.AutoSize = true;
            lblUnitVariables.Location = new Point(6, 193);
            lblUnitVariables.Name = "lblUnitVariables";
            lblUnitVariables.Size = new Size(50, 13);
            lblUnitVariables.TabIndex = 49;
            lblUnitVariables.Text = "Variables";
            // btnDeleteUnitVariable
            btnDeleteUnitVariable.Location = new Point(87, 371);
            btnDeleteUnitVariable.Name = "btnDeleteUnitVariable";
            btnDeleteUnitVariable.Size = new Size(75, 23);
            btnDeleteUnitVariable.TabIndex = 48;
            btnDeleteUnitVariable.Text = "Delete";
            btnDeleteUnitVariable.UseVisualStyleBackColor = true;
            btnDeleteUnitVariable.Click += btnDeleteUnitVariable_Click;
            // btnAddUnitVariable
            btnAddUnitVariable.Location = new Point(6, 371);
            btnAddUnitVariable.Name = "btnAddUnitVariable";
            btnAddUnitVariable.Size = new Size(75, 23);
            btnAddUnitVariable.TabIndex = 47;
            btnAddUnitVariable.Text = "Add";
            btnAddUnitVariable.UseVisualStyleBackColor = true;
            btnAddUnitVariable.Click += btnAddUnitVariable_Click;
            // ctlUnitVariables
            ctlUnitVariables.FullRowSelect = true;
            ctlUnitVariables.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            ctlUnitVariables.Location = new Point(6, 209);
            ctlUnitVariables.MultiSelect = false;
            ctlUnitVariables.Name = "ctlUnitVariables";
            ctlUnitVariables.Size = new Size(461, 156);
            ctlUnitVariables.SmallImageList = imageList1;
            ctlUnitVariables.TabIndex = 45;
            ctlUnitVariables.UseCompatibleStateImageBehavior = false;
            ctlUnitVariables.View = View.Details;
            ctlUnitVariables.AfterLabelEdit += ctlVariables_AfterLabelEdit;
            ctlUnitVariables.BeforeLabelEdit += ctlVariables_BeforeLabelEdit;
            ctlUnitVariables.MouseDoubleClick += ctlVariables_MouseDoubleClick;
            ctlUnitVariables.MouseUp += ctlVariables_MouseUp;
            // btnClearUnitVariables
            btnClearUnitVariables.Location = new Point(392, 371);
            btnClearUnitVariables.Name = "btnClearUnitVariables";
            btnClearUnitVariables.Size = new Size(75, 23);
            btnClearUnitVariables.TabIndex = 46;
            btnClearUnitVariables.Text = "Clear";
            btnClearUnitVariables.UseVisualStyleBackColor = true;
            btnClearUnitVariables.Click += btnClearUnitVariables_Click;
            // ctlUnitIndexFields
            ctlUnitIndexFields.FullRowSelect = true;
            ctlUnitIndexFields.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            ctlUnitIndexFields.Location = new Point(6, 6);
            ctlUnitIndexFields.MultiSelect = false;
            ctlUnitIndexFields.Name = "ctlUnitIndexFields";
            ctlUnitIndexFields.Size = new Size(461, 150);
            ctlUnitIndexFields.SmallImageList = imageList1;
            ctlUnitIndexFields.TabIndex = 43;
            ctlUnitIndexFields.UseCompatibleStateImageBehavior = false;
            ctlUnitIndexFields.View = View.Details;
            ctlUnitIndexFields.MouseUp += ctlIndexFields_MouseUp;
            // btnClearUnitIndexFields
            btnClearUnitIndexFields.Location = new Point(401, 162);
            btnClearUnitIndexFields.Name = "btnClearUnitIndexFields";
            btnClearUnitIndexFields.Size = new Size(66, 23);
            btnClearUnitIndexFields.TabIndex = 44;
            btnClearUnitIndexFields.Text = "Clear";
            btnClearUnitIndexFields.UseVisualStyleBackColor = true;
            btnClearUnitIndexFields.Click += btnClearUnitIndexFields_Click;
            // tabPage5
            tabPage5.Controls.Add(lblDocumentVariables);
            tabPage5.Controls.Add(btnDeleteDocumentVariable);
            tabPage5.Controls.Add(btnAddDocumentVariable);
            tabPage5.Controls.Add(ctlDocumentVariables);
            tabPage5.Controls.Add(btnClearDocumentVariables);
            tabPage5.Controls.Add(ctlDocumentIndexFields);
            tabPage5.Controls.Add(btnClearDocumentIndexFields);
            tabPage5.Location = new Point(4, 22);
            tabPage5.Name = "tabPage5";
            tabPage5.Size = new Size(473, 400);
            tabPage5.TabIndex = 2;
            tabPage5.Text = "Document";
            tabPage5.UseVisualStyleBackColor = true;
            // lblDocumentVariables
            lblDocumentVariables.AutoSize = true;
            lblDocumentVariables.Location = new Point(3, 193);
            lblDocumentVariables.Name = "lblDocumentVariables";
            lblDocumentVariables.Size = new Size(50, 13);
            lblDocumentVariables.TabIndex = 49;
            lblDocumentVariables.Text = "Variables";
            // btnDeleteDocumentVariable
            btnDeleteDocumentVariable.Location = new Point(87, 371);
            btnDeleteDocumentVariable.Name = "btnDeleteDocumentVariable";
            btnDeleteDocumentVariable.Size = new Size(75, 23);
            btnDeleteDocumentVariable.TabIndex = 48;
            btnDeleteDocumentVariable.Text = "Delete";
            btnDeleteDocumentVariable.UseVisualStyleBackColor = true;
            btnDeleteDocumentVariable.Click += btnDeleteDocumentVariable_Click;
            // btnAddDocumentVariable
            btnAddDocumentVariable.Location = new Point(6, 371);
            btnAddDocumentVariable.Name = "btnAddDocumentVariable";
            btnAddDocumentVariable.Size = new Size(75, 23);
            btnAddDocumentVariable.TabIndex = 47;
            btnAddDocumentVariable.Text = "Add";
            btnAddDocumentVariable.UseVisualStyleBackColor = true;
            btnAddDocumentVariable.Click += btnAddDocumentVariable_Click;
            // ctlDocumentVariables
            ctlDocumentVariables.FullRowSelect = true;
            ctlDocumentVariables.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            ctlDocumentVariables.Location = new Point(6, 209);
            ctlDocumentVariables.MultiSelect = false;
            ctlDocumentVariables.Name = "ctlDocumentVariables";
            ctlDocumentVariables.Size = new Size(461, 156);
            ctlDocumentVariables.SmallImageList = imageList1;
            ctlDocumentVariables.TabIndex = 45;
            ctlDocumentVariables.UseCompatibleStateImageBehavior = false;
            ctlDocumentVariables.View = View.Details;
            ctlDocumentVariables.AfterLabelEdit += ctlVariables_AfterLabelEdit;
            ctlDocumentVariables.BeforeLabelEdit += ctlVariables_BeforeLabelEdit;
            ctlDocumentVariables.MouseDoubleClick += ctlVariables_MouseDoubleClick;
            ctlDocumentVariables.MouseUp += ctlVariables_MouseUp;
            // btnClearDocumentVariables
            btnClearDocumentVariables.Location = new Point(392, 371);
            btnClearDocumentVariables.Name = "btnClearDocumentVariables";
            btnClearDocumentVariables.Size = new Size(75, 23);
            btnClearDocumentVariables.TabIndex = 46;
            btnClearDocumentVariables.Text = "Clear";
            btnClearDocumentVariables.UseVisualStyleBackColor = true;
            btnClearDocumentVariables.Click += btnClearDocumentVariables_Click;
            // ctlDocumentIndexFields
            ctlDocumentIndexFields.FullRowSelect = true;
            ctlDocumentIndexFields.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            ctlDocumentIndexFields.Location = new Point(6, 6);
            ctlDocumentIndexFields.MultiSelect = false;
            ctlDocumentIndexFields.Name = "ctlDocumentIndexFields";
            ctlDocumentIndexFields.Size = new Size(461, 150);
            ctlDocumentIndexFields.SmallImageList = imageList1;
            ctlDocumentIndexFields.TabIndex = 43;
            ctlDocumentIndexFields.UseCompatibleStateImageBehavior = false;
            ctlDocumentIndexFields.View = View.Details;
            ctlDocumentIndexFields.MouseUp += ctlIndexFields_MouseUp;
            // btnClearDocumentIndexFields
            btnClearDocumentIndexFields.Location = new Point(401, 162);
            btnClearDocumentIndexFields.Name = "btnClearDocumentIndexFields";
            btnClearDocumentIndexFields.Size = new Size(66, 23);
            btnClearDocumentIndexFields.TabIndex = 44;
            btnClearDocumentIndexFields.Text = "Clear";
            btnClearDocumentIndexFields.UseVisualStyleBackColor = true;
            btnClearDocumentIndexFields.Click += btnClearDocumentIndexFields_Click;
            // tabPage6
            tabPage6.Controls.Add(lblPageVariables);
            tabPage6.Controls.Add(btnDeletePageVariable);
            tabPage6.Controls.Add(btnAddPageVariable);
            tabPage6.Controls.Add(ctlPageVariables);
            tabPage6.Controls.Add(btnClearPageVariables);
            tabPage6.Controls.Add(ctlPageIndexFields);
            tabPage6.Controls.Add(btnClearPageIndexFields);
            tabPage6.Location = new Point(4, 22);
            tabPage6.Name = "tabPage6";
            tabPage6.Size = new Size(473, 400);
            tabPage6.TabIndex = 3;
            tabPage6.Text = "Page";
            tabPage6.UseVisualStyleBackColor = true;
            // lblPageVariables
            lblPageVariables.AutoSize = true;
            lblPageVariables.Location = new Point(3, 193);
            lblPageVariables.Name = "lblPageVariables";
            lblPageVariables.Size = new Size(50, 13);
            lblPageVariables.TabIndex = 49;
            lblPageVariables.Text = "Variables";
            // btnDeletePageVariable
            btnDeletePageVariable.Location = new Point(87, 371);
            btnDeletePageVariable.Name = "btnDeletePageVariable";
            btnDeletePageVariable.Size = new Size(75, 23);
            btnDeletePageVariable.TabIndex = 48;
            btnDeletePageVariable.Text = "Delete";
            btnDeletePageVariable.UseVisualStyleBackColor = true;
            btnDeletePageVariable.Click += btnDeletePageVariable_Click;
            // btnAddPageVariable
            btnAddPageVariable.Location = new Point(6, 371);
            btnAddPageVariable.Name = "btnAddPageVariable";
            btnAddPageVariable.Size = new Size(75, 23);
            btnAddPageVariable.TabIndex = 47;
            btnAddPageVariable.Text = "Add";
            btnAddPageVariable.UseVisualStyleBackColor = true;
            btnAddPageVariable.Click += btnAddPageVariable_Click;
            // ctlPageVariables
            ctlPageVariables.FullRowSelect = true;
            ctlPageVariables.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            ctlPageVariables.Location = new Point(6, 209);
            ctlPageVariables.MultiSelect = false;
            ctlPageVariables.Name = "ctlPageVariables";
            ctlPageVariables.Size = new Size(461, 156);
            ctlPageVariables.SmallImageList = imageList1;
            ctlPageVariables.TabIndex = 45;
            ctlPageVariables.UseCompatibleStateImageBehavior = false;
            ctlPageVariables.View = View.Details;
            ctlPageVariables.AfterLabelEdit += ctlVariables_AfterLabelEdit;
            ctlPageVariables.BeforeLabelEdit += ctlVariables_BeforeLabelEdit;
            ctlPageVariables.MouseDoubleClick += ctlVariables_MouseDoubleClick;
            ctlPageVariables.MouseUp += ctlVariables_MouseUp;
            // btnClearPageVariables
            btnClearPageVariables.Location = new Point(392, 371);
            btnClearPageVariables.Name = "btnClearPageVariables";
            btnClearPageVariables.Size = new Size(75, 23);
            btnClearPageVariables.TabIndex = 46;
            btnClearPageVariables.Text = "Clear";
            btnClearPageVariables.UseVisualStyleBackColor = true;
            btnClearPageVariables.Click += btnClearPageVariables_Click;
            // ctlPageIndexFields
            ctlPageIndexFields.FullRowSelect = true;
            ctlPageIndexFields.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            ctlPageIndexFields.Location = new Point(6, 6);
            ctlPageIndexFields.MultiSelect = false;
            ctlPageIndexFields.Name = "ctlPageIndexFields";
            ctlPageIndexFields.Size = new Size(461, 150);
            ctlPageIndexFields.SmallImageList = imageList1;
            ctlPageIndexFields.TabIndex = 43;
            ctlPageIndexFields.UseCompatibleStateImageBehavior = false;
            ctlPageIndexFields.View = View.Details;
            ctlPageIndexFields.MouseUp += ctlIndexFields_MouseUp;
            // btnClearPageIndexFields
            btnClearPageIndexFields.Location = new Point(401, 162);
            btnClearPageIndexFields.Name = "btnClearPageIndexFields";
            btnClearPageIndexFields.Size = new Size(66, 23);
            btnClearPageIndexFields.TabIndex = 44;
            btnClearPageIndexFields.Text = "Clear";
            btnClearPageIndexFields.UseVisualStyleBackColor = true;
            btnClearPageIndexFields.Click += btnClearPageIndexFields_Click;
            // DlgRuleSib
            AcceptButton = btnOk;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(519, 511);
            Controls.Add(tabControl1);
            Controls.Add(btnCancel);
            Controls.Add(btnOk);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MaximumSize = new Size(602, 601);
            MinimizeBox = false;
            MinimumSize = new Size(102, 101);
            Name = "DlgRuleSib";
            ShowIcon = false;
            SizeGripStyle = SizeGripStyle.Hide;
            Text = "Object Mapping";
            tabControl1.ResumeLayout(false);
            tabPage1.ResumeLayout(false);
            tabPage2.ResumeLayout(false);
            tabControl2.ResumeLayout(false);
            tabPage3.ResumeLayout(false);
            tabPage3.PerformLayout();
            tabPage4.ResumeLayout(false);
            tabPage4.PerformLayout();
            tabPage5.ResumeLayout(false);
            tabPage5.PerformLayout();
            tabPage6.ResumeLayout(false);
            tabPage6.PerformLayout();
            ResumeLayout(false);
        }
    }
}
