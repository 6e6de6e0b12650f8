/*
 * Modal dialog that shows the machine's hardware key and accepts a software key. The key is
 * checked with the Config passed in. Register drives the whole flow: it fills in a starting key,
 * shows the dialog, reports the outcome in a message box and, on success, stores the accepted key
 * back on the Config.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DrareNo.Base
{
    public sealed class DlgRegister : Form
    {
        private readonly Config _config;
        /// <summary>
        /// True only after OK was clicked with a key that Config.CheckSoftwareKey accepted.
        /// </summary>
        public bool BRegistered;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label lblHardwareKey;
        private System.Windows.Forms.TextBox txtHardkey;
        private System.Windows.Forms.TextBox txtSoftkey;
        private System.Windows.Forms.Label lblSoftkey;
        /// <summary>
        /// Holds the accepted key; set only together with BRegistered.
        /// </summary>
        public string SoftwareKey { get; private set; }

        public DlgRegister(Config config)
        {
            _config = config;
            InitializeComponent();

            Text = string.Format(GlobalResources.Register_, config.GetProductName());
            BRegistered = false;
        }

        private void Init(string key)
        {
            // Shown as eight or more lowercase hex digits, zero-padded; e.g. 255 becomes
            // "000000ff".
            txtHardkey.Text = $"{_config.GetHardwareKey():x8}";
            txtSoftkey.Text = key;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Cleared first so a rejected key never leaves an earlier success in place.
            BRegistered = false;

            if(_config.CheckSoftwareKey(txtSoftkey.Text))
            {
                SoftwareKey = txtSoftkey.Text;
                BRegistered = true;
                DialogResult = DialogResult.OK;
                // Setting DialogResult ends ShowDialog with OK; a rejected key keeps the dialog
                // open for another try.
                Dispose();
            }

            else
                MessageBox.Show(
                    GlobalResources.InvalidSoftwareKey,
                    GlobalResources.Registration,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Dispose();
        }

        public static bool Register(Config config, string connector, string name)
        {
            Application.EnableVisualStyles();
            var dlg = new DlgRegister(config);

            // Without a key on config, the key stored in the DrareNo INI section under the
            // connector name is used. It stays on config even if the dialog is cancelled.
            if(string.IsNullOrEmpty(config.SoftwareKey))
                config.SoftwareKey = Ini.GetStringValue(null, "DrareNo", connector);

            dlg.Init(config.SoftwareKey);
            
            // Cancel, or closing the window, ends registration without a message and keeps the
            // config's current key.
            if(dlg.ShowDialog() == DialogResult.Cancel)
                return false;

            if(!dlg.BRegistered)
            {
                MessageBox.Show(
                    string.Format(GlobalResources._IsNotRegistered, name),
                    string.Format(GlobalResources.RegistrationOf_, name),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                return false;
            }

            // Only an accepted key replaces the one read earlier.
            config.SoftwareKey = dlg.SoftwareKey;

            MessageBox.Show(
                string.Format(GlobalResources._IsSuccessfullyRegistered, name),
                string.Format(GlobalResources.RegistrationOf_, name),
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);

            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if(disposing && (components != null))
                components.Dispose();
            
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.lblHardwareKey = new System.Windows.Forms.Label();
            this.txtHardkey = new System.Windows.Forms.TextBox();
            this.txtSoftkey = new System.Windows.Forms.TextBox();
            this.lblSoftkey = new System.Windows.Forms.Label();
            this.SuspendLayout();

            this.btnOK.Location = new System.Drawing.Point(176, 59);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            
            this.btnCancel.Location = new System.Drawing.Point(257, 59);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            
            this.lblHardwareKey.AutoSize = true;
            this.lblHardwareKey.Location = new System.Drawing.Point(12, 9);
            this.lblHardwareKey.Name = "lblHardwareKey";
            this.lblHardwareKey.Size = new System.Drawing.Size(76, 13);
            this.lblHardwareKey.TabIndex = 2;
            this.lblHardwareKey.Text = "Hardware key:";
            
            this.txtHardkey.Location = new System.Drawing.Point(126, 6);
            this.txtHardkey.Name = "txtHardkey";
            this.txtHardkey.ReadOnly = true;
            this.txtHardkey.Size = new System.Drawing.Size(206, 20);
            this.txtHardkey.TabIndex = 3;
            
            this.txtSoftkey.Location = new System.Drawing.Point(126, 32);
            this.txtSoftkey.Name = "txtSoftkey";
            this.txtSoftkey.Size = new System.Drawing.Size(206, 20);
            this.txtSoftkey.TabIndex = 5;
            
            this.lblSoftkey.AutoSize = true;
            this.lblSoftkey.Location = new System.Drawing.Point(12, 35);
            this.lblSoftkey.Name = "lblSoftkey";
            this.lblSoftkey.Size = new System.Drawing.Size(72, 13);
            this.lblSoftkey.TabIndex = 4;
            this.lblSoftkey.Text = "Software key:";

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(344, 94);
            this.Controls.Add(this.txtSoftkey);
            this.Controls.Add(this.lblSoftkey);
            this.Controls.Add(this.txtHardkey);
            this.Controls.Add(this.lblHardwareKey);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximumSize = new System.Drawing.Size(360, 133);
            this.MinimumSize = new System.Drawing.Size(360, 133);
            this.Name = "DlgRegister";
            this.ShowIcon = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "Register...";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
