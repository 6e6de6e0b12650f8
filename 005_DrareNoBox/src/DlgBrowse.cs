/*
 * Shows a browse dialog over a Breadcrumb: a row of links for the path, and a list of the
 * breadcrumb's Nodes. Init stores the breadcrumb and must run before the form is used, because
 * UpdateControls reads it. Clicking a path link or choosing a list entry passes that Node to
 * Breadcrumb.Select, then rebuilds both controls from the breadcrumb's new state. OK closes the
 * dialog with DialogResult.OK and is enabled only while the current Node is Selectable.
 */
using DrareNo.Base;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;

namespace DrareNo.Box
{
    internal class DlgBrowse : Form
    {
        private Breadcrumb _breadcrumb;
        private IContainer components;
        private Button btnCancel;
        private Button btnOK;
        private ImageList imageList1;
        private FlowLayoutPanel flpPath;
        private ListBox lstNodes;

        public DlgBrowse()
        {
            InitializeComponent();
        }

        public bool Init(Breadcrumb breadcrumb)
        {
            _breadcrumb = breadcrumb;
            UpdateControls();

            return true;
        }

        private void UpdateControls()
        {
            flpPath.Controls.Clear();

            foreach (var node in _breadcrumb)
            {
                // The last flag stops a separator after the final link, so a path of A, B, C shows
                // as "A > B > C".
                AddNodeLink(node, _breadcrumb.IndexOf(node) == _breadcrumb.Count - 1);
            }

            lstNodes.Items.Clear();

            foreach (var node in _breadcrumb.Nodes)
            {
                lstNodes.Items.Add(node);
            }

            // OK is also the AcceptButton, so this flag decides whether Enter can close the dialog
            // with OK.
            btnOK.Enabled = _breadcrumb.Node.Selectable;
        }

        private void AddNodeLink(Node node, bool last = false)
        {
            var lLink = new LinkLabel
            {
                Text = node.Name,
                AutoSize = true,
                Font = new Font("Microsoft Sans Serif", 7.8F, FontStyle.Regular, GraphicsUnit.Point, 0),
                LinkBehavior = LinkBehavior.HoverUnderline,
                LinkColor = Color.Black,
                Location = new Point(3, 0),
                VisitedLinkColor = Color.Black,
                ActiveLinkColor = Color.Black
            };

            lLink.LinkClicked += nodeLink_LinkClicked;
            // The node rides on the link's Tag so nodeLink_LinkClicked can recover it without a
            // lookup.
            lLink.Links[0].Tag = node;

            flpPath.Controls.Add(lLink);

            if (!last)
            {
                flpPath.Controls.Add(new Label
                {
                    Text = ">",
                    AutoSize = true
                });
            }
        }

        private void nodeLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (e.Link.Tag is Node node)
            {
                _breadcrumb.Select(node);
                UpdateControls();
            }
        }

        private void lstNodes_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedItem is checked with a type pattern, so an empty selection does nothing.
            if (lstNodes.SelectedItem is Node node)
            {
                _breadcrumb.Select(node);
                UpdateControls();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The image list was created with components, so disposing the container also disposes
            // it.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            var resources = new ComponentResourceManager(typeof(DlgBrowse));
            btnCancel = new Button();
            btnOK = new Button();
            imageList1 = new ImageList(components);
            flpPath = new FlowLayoutPanel();
            lstNodes = new ListBox();
            SuspendLayout();
            // 
            // btnCancel
            // 
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(333, 422);
            btnCancel.Margin = new Padding(4);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(81, 28);
            btnCancel.TabIndex = 36;
            btnCancel.Text = "Cancel";
            btnCancel.UseVisualStyleBackColor = true;
            // 
            // btnOK
            // 
            btnOK.DialogResult = DialogResult.OK;
            btnOK.Location = new Point(244, 422);
            btnOK.Margin = new Padding(4);
            btnOK.Name = "btnOK";
            btnOK.Size = new Size(81, 28);
            btnOK.TabIndex = 35;
            btnOK.Text = "OK";
            btnOK.UseVisualStyleBackColor = true;
            // 
            // imageList1
            // 
            imageList1.ImageStream = (ImageListStreamer)resources.GetObject("imageList1.ImageStream");
            imageList1.TransparentColor = Color.Lime;
            imageList1.Images.SetKeyName(0, "cabinet_16x16.bmp");
            imageList1.Images.SetKeyName(1, "folder_closed_16x16.bmp");
            imageList1.Images.SetKeyName(2, "folder_open_16x16.bmp");
            imageList1.Images.SetKeyName(3, "document_16x16.bmp");
            imageList1.Images.SetKeyName(4, "file_16x16.bmp");
            imageList1.Images.SetKeyName(5, "unknown_16x16.bmp");
            // 
            // flpPath
            // 
            flpPath.Location = new Point(13, 12);
            flpPath.Name = "flpPath";
            flpPath.Size = new Size(401, 75);
            flpPath.TabIndex = 40;
            // 
            // lstNodes
            // 
            lstNodes.FormattingEnabled = true;
            lstNodes.ItemHeight = 16;
            lstNodes.Location = new Point(13, 91);
            lstNodes.Name = "lstNodes";
            lstNodes.Size = new Size(399, 324);
            lstNodes.TabIndex = 41;
            lstNodes.SelectedIndexChanged += lstNodes_SelectedIndexChanged;
            // 
            // DlgBrowse
            // 
            AcceptButton = btnOK;
            AutoScaleMode = AutoScaleMode.None;
            CancelButton = btnCancel;
            ClientSize = new Size(425, 463);
            ControlBox = false;
            Controls.Add(lstNodes);
            Controls.Add(flpPath);
            Controls.Add(btnCancel);
            Controls.Add(btnOK);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Margin = new Padding(4);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "DlgBrowse";
            Text = "Browse";
            ResumeLayout(false);
        }
    }
}
