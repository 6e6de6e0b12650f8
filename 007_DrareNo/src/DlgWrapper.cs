/*
 * Shows an invisible, topmost, modal form while Wrapper.Connect runs on a separate STA thread, so
 * the caller blocks until the attempt ends. OnLoad starts the thread. The thread stores the result
 * and sends OnClose back to the form's thread with BeginInvoke. That closes the dialog and lets
 * ShowDialog return.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

namespace DrareNo
{
    internal sealed class DlgWrapper : Form
    {
        private readonly Wrapper _wrapper;
        private bool _connectResult;
        private IContainer components = null;

        public DlgWrapper(Wrapper wrapper)
        {
            _wrapper = wrapper;
            InitializeComponent();
            Cursor = Cursors.WaitCursor;
        }

        protected override void OnLoad(EventArgs e)
        {
            try
            {
                var thread = new Thread(_Connect);
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
        }

        internal bool Connect()
        {
            ShowDialog();

            // ShowDialog returns only after _Connect has stored the result and closed the form, so
            // the value read here is the connection outcome.
            return _connectResult;
        }

        private void _Connect()
        {
            _connectResult = _wrapper.Connect();
            // Close must run on the form's own thread, so the worker queues it with BeginInvoke
            // instead of calling it directly.
            BeginInvoke(new InvokeDelegate(OnClose));
        }

        public delegate void InvokeDelegate();
        public void OnClose()
        {
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(282, 255);
            ControlBox = false;
            Cursor = System.Windows.Forms.Cursors.WaitCursor;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "DlgWrapper";
            Opacity = 0;
            ShowIcon = false;
            ShowInTaskbar = false;
            Text = "DlgWrapper";
            TopMost = true;
            ResumeLayout(false);
        }
    }
}
