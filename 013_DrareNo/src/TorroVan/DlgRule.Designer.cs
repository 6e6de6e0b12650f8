namespace DrareNo.TorroVan
{
	partial class DlgRule
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DlgRule));
			this.btnOk = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.contextMenu = new System.Windows.Forms.ContextMenu();
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.tabPage1 = new System.Windows.Forms.TabPage();
			this.ctlUpdate = new System.Windows.Forms.RadioButton();
			this.ctlRetentionDefinitions = new System.Windows.Forms.ComboBox();
			this.lblRetentionDefinition = new System.Windows.Forms.Label();
			this.ctlAccessControlLists = new System.Windows.Forms.ComboBox();
			this.lblAccessControlList = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.ctlRename = new System.Windows.Forms.RadioButton();
			this.ctlIgnore = new System.Windows.Forms.RadioButton();
			this.ctlNever = new System.Windows.Forms.RadioButton();
			this.ctlName = new System.Windows.Forms.ComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this.ctlObjectTypes = new System.Windows.Forms.ComboBox();
			this.label6 = new System.Windows.Forms.Label();
			this.btnBrowse = new System.Windows.Forms.Button();
			this.ctlFolder = new System.Windows.Forms.TextBox();
			this.label5 = new System.Windows.Forms.Label();
			this.tabPage2 = new System.Windows.Forms.TabPage();
			this.ctlIndexFields = new System.Windows.Forms.ListView();
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.btnClear = new System.Windows.Forms.Button();
			this.tabControl1.SuspendLayout();
			this.tabPage1.SuspendLayout();
			this.tabPage2.SuspendLayout();
			this.SuspendLayout();
			// 
			// btnOk
			// 
			this.btnOk.Location = new System.Drawing.Point(225, 327);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(75, 23);
			this.btnOk.TabIndex = 7;
			this.btnOk.Text = "OK";
			this.btnOk.UseVisualStyleBackColor = true;
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Location = new System.Drawing.Point(306, 327);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 8;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// tabControl1
			// 
			this.tabControl1.Controls.Add(this.tabPage1);
			this.tabControl1.Controls.Add(this.tabPage2);
			this.tabControl1.Location = new System.Drawing.Point(12, 12);
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new System.Drawing.Size(369, 309);
			this.tabControl1.TabIndex = 12;
			// 
			// tabPage1
			// 
			this.tabPage1.Controls.Add(this.ctlUpdate);
			this.tabPage1.Controls.Add(this.ctlRetentionDefinitions);
			this.tabPage1.Controls.Add(this.lblRetentionDefinition);
			this.tabPage1.Controls.Add(this.ctlAccessControlLists);
			this.tabPage1.Controls.Add(this.lblAccessControlList);
			this.tabPage1.Controls.Add(this.label2);
			this.tabPage1.Controls.Add(this.ctlRename);
			this.tabPage1.Controls.Add(this.ctlIgnore);
			this.tabPage1.Controls.Add(this.ctlNever);
			this.tabPage1.Controls.Add(this.ctlName);
			this.tabPage1.Controls.Add(this.label1);
			this.tabPage1.Controls.Add(this.ctlObjectTypes);
			this.tabPage1.Controls.Add(this.label6);
			this.tabPage1.Controls.Add(this.btnBrowse);
			this.tabPage1.Controls.Add(this.ctlFolder);
			this.tabPage1.Controls.Add(this.label5);
			this.tabPage1.Location = new System.Drawing.Point(4, 22);
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
			this.tabPage1.Size = new System.Drawing.Size(361, 283);
			this.tabPage1.TabIndex = 0;
			this.tabPage1.Text = "Generalities";
			this.tabPage1.UseVisualStyleBackColor = true;
			// 
			// ctlUpdate
			// 
			this.ctlUpdate.AutoSize = true;
			this.ctlUpdate.Location = new System.Drawing.Point(131, 248);
			this.ctlUpdate.Name = "ctlUpdate";
			this.ctlUpdate.Size = new System.Drawing.Size(60, 17);
			this.ctlUpdate.TabIndex = 32;
			this.ctlUpdate.TabStop = true;
			this.ctlUpdate.Text = "Update";
			this.ctlUpdate.UseVisualStyleBackColor = true;
			// 
			// ctlRetentionDefinitions
			// 
			this.ctlRetentionDefinitions.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.ctlRetentionDefinitions.FormattingEnabled = true;
			this.ctlRetentionDefinitions.Location = new System.Drawing.Point(131, 113);
			this.ctlRetentionDefinitions.Name = "ctlRetentionDefinitions";
			this.ctlRetentionDefinitions.Size = new System.Drawing.Size(140, 21);
			this.ctlRetentionDefinitions.TabIndex = 31;
			// 
			// lblRetentionDefinition
			// 
			this.lblRetentionDefinition.Location = new System.Drawing.Point(3, 116);
			this.lblRetentionDefinition.Name = "lblRetentionDefinition";
			this.lblRetentionDefinition.Size = new System.Drawing.Size(121, 13);
			this.lblRetentionDefinition.TabIndex = 30;
			this.lblRetentionDefinition.Text = "Retention Definition";
			// 
			// ctlAccessControlLists
			// 
			this.ctlAccessControlLists.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.ctlAccessControlLists.FormattingEnabled = true;
			this.ctlAccessControlLists.Location = new System.Drawing.Point(131, 86);
			this.ctlAccessControlLists.Name = "ctlAccessControlLists";
			this.ctlAccessControlLists.Size = new System.Drawing.Size(140, 21);
			this.ctlAccessControlLists.TabIndex = 28;
			// 
			// lblAccessControlList
			// 
			this.lblAccessControlList.Location = new System.Drawing.Point(3, 89);
			this.lblAccessControlList.Name = "lblAccessControlList";
			this.lblAccessControlList.Size = new System.Drawing.Size(121, 13);
			this.lblAccessControlList.TabIndex = 27;
			this.lblAccessControlList.Text = "Access Control List";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(6, 180);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(121, 13);
			this.label2.TabIndex = 25;
			this.label2.Text = "Overwrite";
			// 
			// ctlRename
			// 
			this.ctlRename.AutoSize = true;
			this.ctlRename.Location = new System.Drawing.Point(131, 225);
			this.ctlRename.Name = "ctlRename";
			this.ctlRename.Size = new System.Drawing.Size(65, 17);
			this.ctlRename.TabIndex = 24;
			this.ctlRename.TabStop = true;
			this.ctlRename.Text = "Rename";
			this.ctlRename.UseVisualStyleBackColor = true;
			// 
			// ctlIgnore
			// 
			this.ctlIgnore.AutoSize = true;
			this.ctlIgnore.Location = new System.Drawing.Point(131, 202);
			this.ctlIgnore.Name = "ctlIgnore";
			this.ctlIgnore.Size = new System.Drawing.Size(55, 17);
			this.ctlIgnore.TabIndex = 23;
			this.ctlIgnore.TabStop = true;
			this.ctlIgnore.Text = "Ignore";
			this.ctlIgnore.UseVisualStyleBackColor = true;
			// 
			// ctlNever
			// 
			this.ctlNever.AutoSize = true;
			this.ctlNever.Location = new System.Drawing.Point(131, 178);
			this.ctlNever.Name = "ctlNever";
			this.ctlNever.Size = new System.Drawing.Size(54, 17);
			this.ctlNever.TabIndex = 22;
			this.ctlNever.TabStop = true;
			this.ctlNever.Text = "Never";
			this.ctlNever.UseVisualStyleBackColor = true;
			// 
			// ctlName
			// 
			this.ctlName.FormattingEnabled = true;
			this.ctlName.Location = new System.Drawing.Point(131, 32);
			this.ctlName.Name = "ctlName";
			this.ctlName.Size = new System.Drawing.Size(140, 21);
			this.ctlName.TabIndex = 16;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(3, 35);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(121, 13);
			this.label1.TabIndex = 11;
			this.label1.Text = "Name";
			// 
			// ctlObjectTypes
			// 
			this.ctlObjectTypes.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.ctlObjectTypes.FormattingEnabled = true;
			this.ctlObjectTypes.Location = new System.Drawing.Point(131, 59);
			this.ctlObjectTypes.Name = "ctlObjectTypes";
			this.ctlObjectTypes.Size = new System.Drawing.Size(140, 21);
			this.ctlObjectTypes.TabIndex = 10;
			this.ctlObjectTypes.SelectionChangeCommitted += new System.EventHandler(this.ctlObjectTypes_SelectionChangeCommitted);
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(3, 62);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(121, 13);
			this.label6.TabIndex = 9;
			this.label6.Text = "Object type";
			// 
			// btnBrowse
			// 
			this.btnBrowse.Location = new System.Drawing.Point(277, 4);
			this.btnBrowse.Name = "btnBrowse";
			this.btnBrowse.Size = new System.Drawing.Size(75, 23);
			this.btnBrowse.TabIndex = 8;
			this.btnBrowse.Text = "Browse...";
			this.btnBrowse.UseVisualStyleBackColor = true;
			this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
			// 
			// ctlFolder
			// 
			this.ctlFolder.Location = new System.Drawing.Point(131, 6);
			this.ctlFolder.Name = "ctlFolder";
			this.ctlFolder.ReadOnly = true;
			this.ctlFolder.Size = new System.Drawing.Size(140, 20);
			this.ctlFolder.TabIndex = 3;
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(3, 9);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(121, 17);
			this.label5.TabIndex = 2;
			this.label5.Text = "Path";
			// 
			// tabPage2
			// 
			this.tabPage2.Controls.Add(this.ctlIndexFields);
			this.tabPage2.Controls.Add(this.btnClear);
			this.tabPage2.Location = new System.Drawing.Point(4, 22);
			this.tabPage2.Name = "tabPage2";
			this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
			this.tabPage2.Size = new System.Drawing.Size(361, 283);
			this.tabPage2.TabIndex = 1;
			this.tabPage2.Text = "Fields";
			this.tabPage2.UseVisualStyleBackColor = true;
			// 
			// ctlIndexFields
			// 
			this.ctlIndexFields.FullRowSelect = true;
			this.ctlIndexFields.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.ctlIndexFields.Location = new System.Drawing.Point(10, 6);
			this.ctlIndexFields.MultiSelect = false;
			this.ctlIndexFields.Name = "ctlIndexFields";
			this.ctlIndexFields.Size = new System.Drawing.Size(345, 208);
			this.ctlIndexFields.SmallImageList = this.imageList1;
			this.ctlIndexFields.TabIndex = 0;
			this.ctlIndexFields.UseCompatibleStateImageBehavior = false;
			this.ctlIndexFields.View = System.Windows.Forms.View.Details;
			this.ctlIndexFields.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ctlIndexFields_MouseUp);
			// 
			// imageList1
			// 
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Lime;
			this.imageList1.Images.SetKeyName(0, "ruleset_16x16.bmp");
			this.imageList1.Images.SetKeyName(1, "cabinet_16x16.bmp");
			this.imageList1.Images.SetKeyName(2, "folder_closed_16x16.bmp");
			this.imageList1.Images.SetKeyName(3, "folder_open_16x16.bmp");
			this.imageList1.Images.SetKeyName(4, "document_16x16.bmp");
			this.imageList1.Images.SetKeyName(5, "file_16x16.bmp");
			this.imageList1.Images.SetKeyName(6, "field_16x16.bmp");
			this.imageList1.Images.SetKeyName(7, "field_special_16x16.bmp");
			// 
			// btnClear
			// 
			this.btnClear.Location = new System.Drawing.Point(280, 220);
			this.btnClear.Name = "btnClear";
			this.btnClear.Size = new System.Drawing.Size(75, 23);
			this.btnClear.TabIndex = 2;
			this.btnClear.Text = "Clear";
			this.btnClear.UseVisualStyleBackColor = true;
			this.btnClear.Click += new System.EventHandler(this.btnClear_Click);
			// 
			// DlgRule
			// 
			this.AcceptButton = this.btnOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(391, 362);
			this.Controls.Add(this.tabControl1);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOk);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MaximumSize = new System.Drawing.Size(600, 599);
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(100, 99);
			this.Name = "DlgRule";
			this.ShowIcon = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.Text = "Object Mapping";
			this.tabControl1.ResumeLayout(false);
			this.tabPage1.ResumeLayout(false);
			this.tabPage1.PerformLayout();
			this.tabPage2.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		private System.Windows.Forms.Button btnOk;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.ContextMenu contextMenu;
		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage tabPage1;
		private System.Windows.Forms.TabPage tabPage2;
		private System.Windows.Forms.Button btnBrowse;
		private System.Windows.Forms.TextBox ctlFolder;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.ListView ctlIndexFields;
		private System.Windows.Forms.Button btnClear;
		private System.Windows.Forms.ComboBox ctlObjectTypes;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ComboBox ctlName;
		private System.Windows.Forms.ImageList imageList1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.RadioButton ctlRename;
		private System.Windows.Forms.RadioButton ctlIgnore;
		private System.Windows.Forms.RadioButton ctlNever;
		private System.Windows.Forms.Label lblAccessControlList;
		private System.Windows.Forms.ComboBox ctlAccessControlLists;
		private System.Windows.Forms.ComboBox ctlRetentionDefinitions;
		private System.Windows.Forms.Label lblRetentionDefinition;
		private System.Windows.Forms.RadioButton ctlUpdate;
	}
}
