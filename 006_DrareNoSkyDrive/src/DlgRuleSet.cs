/*
 * Edits one rule set's name, type and condition. Init fills the type list from the config's types,
 * with "(any)" first, and offers a ready-made type.Equals("...") condition for each type. OK first
 * checks the condition with the Evaluator; if the check fails, the error is logged, the log dialog
 * is shown and the form stays open. Only a valid condition copies the edited values back into the
 * rule set.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;

namespace DrareNo.SkyDrive
{
    /// <summary>
    /// Allows to edit a ruleset (type / condition)
    /// </summary>
    internal class DlgRuleSet : Form
    {
        /// <summary>
        /// Supplies the types for the lists and validation, and the log used when validation fails.
        /// </summary>
        private Config config;
        public Config.RuleSet ruleSet;
        private TextBox ctlName;
        private Label label4;
        private Label label6;
        private ComboBox ctlType;
        private Button btnCancel;
        private Button btnOk;
        private TabControl tabControl1;
        private TabPage tabPage1;
        private ImageList imageList1;
        private ComboBox ctlCondition;
        private Label lblLine;
        private Label label1;
        private System.ComponentModel.IContainer components = null;

        public DlgRuleSet()
        {
            InitializeComponent();
        }
        ~DlgRuleSet()
        {
        }

        /// <summary>
        /// Selects "(any)" unless a type name matches the rule set's type exactly and with case; if
        /// several types share that name, the last one stays selected.
        /// </summary>
        public void Init(Config config, Config.RuleSet ruleSet)
        {
            this.config = config;
            this.ruleSet = ruleSet;

            ctlName.Text = ruleSet.name;

            ctlType.Items.Add("(any)");
            ctlType.SelectedIndex = 0;
            foreach (DrareNo.Base.Type type in config.Types)
            {
                ctlType.Items.Add(type.Name);
                if (string.Compare(type.Name, ruleSet.type) == 0)
                    ctlType.SelectedIndex = ctlType.Items.Count - 1;
            }
            foreach (DrareNo.Base.Type type in config.Types)
            {
                // Each suggestion is a complete condition, for example type.Equals("batch") for a
                // type named batch.
                ctlCondition.Items.Add("type.Equals(\"" + type.Name + "\")");
            }

            ctlCondition.Text = ruleSet.condition;
        }

        /// <summary>
        /// An empty expression passes without evaluation. Otherwise the expression is checked
        /// against field values keyed "TypeName.FieldLabel". A duplicate key makes Dictionary.Add
        /// throw, and that exception is reported like an invalid expression.
        /// </summary>
        private bool Validate(string expression)
        {
            if (expression.Length < 1)
                return true;
            try
            {
                Dictionary<string, string> fields = new Dictionary<string, string>();
                foreach (DrareNo.Base.Type refType in config.Types)
                {
                    foreach (DrareNo.Base.Field field in refType.Fields)
                    {
                        fields.Add(refType.Name + "." + field.Label, field.Value);
                    }
                }

                Dictionary<string, object> variables = new Dictionary<string, object>();
                // type and name are given empty values so that expressions using them can be
                // checked.
                variables.Add("type", "");
                variables.Add("name", "");
                Scripting.Evaluator evaluator = new Scripting.Evaluator(variables);

                evaluator.ValidateBool(expression, fields);
                return true;
            }
            catch (Exception ex)
            {
                config.Log(ErrorLevel.Error, ErrorCode.InvalidExpression,
                  string.Format("Invalid expression '{0}'", expression), ex);
                config.DisplayLog();
            }
            return false;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            if (!Validate(ctlCondition.Text))
                return;
            ruleSet.name = ctlName.Text;
            // Index 0 is "(any)", which is stored as "", so the rule set then matches every type.
            ruleSet.type = ctlType.SelectedIndex > 0 ? ctlType.Text : "";
            ruleSet.condition = ctlCondition.Text;
            DialogResult = DialogResult.OK;
            Dispose();
        }

        #region Windows Form Designer generated code

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DlgRuleSet));
            this.ctlName = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.ctlType = new System.Windows.Forms.ComboBox();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOk = new System.Windows.Forms.Button();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.ctlCondition = new System.Windows.Forms.ComboBox();
            this.lblLine = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.SuspendLayout();
            // 
            // ctlName
            // 
            this.ctlName.Location = new System.Drawing.Point(172, 18);
            this.ctlName.Margin = new System.Windows.Forms.Padding(4);
            this.ctlName.Name = "ctlName";
            this.ctlName.Size = new System.Drawing.Size(231, 22);
            this.ctlName.TabIndex = 36;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(19, 18);
            this.label4.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(45, 17);
            this.label4.TabIndex = 35;
            this.label4.Text = "Name";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(19, 50);
            this.label6.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(40, 17);
            this.label6.TabIndex = 37;
            this.label6.Text = "Type";
            // 
            // ctlType
            // 
            this.ctlType.FormattingEnabled = true;
            this.ctlType.Location = new System.Drawing.Point(172, 50);
            this.ctlType.Margin = new System.Windows.Forms.Padding(4);
            this.ctlType.Name = "ctlType";
            this.ctlType.Size = new System.Drawing.Size(231, 24);
            this.ctlType.TabIndex = 38;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(351, 400);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(4);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(100, 28);
            this.btnCancel.TabIndex = 40;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(243, 400);
            this.btnOk.Margin = new System.Windows.Forms.Padding(4);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(100, 28);
            this.btnOk.TabIndex = 39;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Location = new System.Drawing.Point(16, 15);
            this.tabControl1.Margin = new System.Windows.Forms.Padding(4);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(432, 378);
            this.tabControl1.TabIndex = 41;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.ctlCondition);
            this.tabPage1.Controls.Add(this.lblLine);
            this.tabPage1.Controls.Add(this.label1);
            this.tabPage1.Controls.Add(this.ctlName);
            this.tabPage1.Controls.Add(this.ctlType);
            this.tabPage1.Controls.Add(this.label6);
            this.tabPage1.Controls.Add(this.label4);
            this.tabPage1.Location = new System.Drawing.Point(4, 25);
            this.tabPage1.Margin = new System.Windows.Forms.Padding(4);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(4);
            this.tabPage1.Size = new System.Drawing.Size(424, 349);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "General";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // ctlCondition
            // 
            this.ctlCondition.FormattingEnabled = true;
            this.ctlCondition.Location = new System.Drawing.Point(172, 96);
            this.ctlCondition.Margin = new System.Windows.Forms.Padding(4);
            this.ctlCondition.Name = "ctlCondition";
            this.ctlCondition.Size = new System.Drawing.Size(231, 24);
            this.ctlCondition.TabIndex = 48;
            // 
            // lblLine
            // 
            this.lblLine.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblLine.Location = new System.Drawing.Point(17, 85);
            this.lblLine.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblLine.Name = "lblLine";
            this.lblLine.Size = new System.Drawing.Size(387, 2);
            this.lblLine.TabIndex = 47;
            this.lblLine.Text = "label1";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(19, 96);
            this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(67, 17);
            this.label1.TabIndex = 46;
            this.label1.Text = "Condition";
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Lime;
            this.imageList1.Images.SetKeyName(0, "warning_16x16.bmp");
            // 
            // DlgRuleSet
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(467, 438);
            this.ControlBox = false;
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(798, 731);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(131, 115);
            this.Name = "DlgRuleSet";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "RuleSet Properties";
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

    }
}
