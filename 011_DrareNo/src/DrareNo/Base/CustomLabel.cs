/*
 * Label that draws its text with a settable rendering hint, grid-fit anti-aliasing by default, and
 * lets mouse hit tests pass through it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Text;

namespace DrareNo.Base
{
    public class CustomLabel : Label
    {
        private System.ComponentModel.IContainer components;

        public CustomLabel()
        {
            // This call is required by the Windows form designer.
            InitializeComponent();
        }

        public TextRenderingHint TextRenderingHint
        {
            get { return _hint; }
            set { _hint = value; }
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            // The hint is set on this paint's Graphics before the base class draws the text.
            pe.Graphics.TextRenderingHint = TextRenderingHint;
            base.OnPaint(pe);
        }

        private TextRenderingHint _hint = TextRenderingHint.AntiAliasGridFit;

        protected override void WndProc(ref Message m)
        {
            // 0x84 is the Win32 WM_NCHITTEST message; answering -1, HTTRANSPARENT, makes Windows
            // treat the label as see-through for the mouse, so input goes to the window beneath
            // it.
            if (m.Msg == 0x84)
            {
                m.Result = (IntPtr)(-1);
                return;
            }
            base.WndProc(ref m);
        }

        protected override void Dispose(bool disposing)
        {
            if(disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
    }
}
