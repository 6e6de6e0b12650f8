using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DrareNo.Base
{
    /// <summary>
    /// Lets a borderless window be moved by dragging the controls it is enabled on.
    /// </summary>
    [ProvideProperty("EnableDragMove", typeof(Control))]
    public class DragMoveProvider : Component, IExtenderProvider
    {
        private readonly List<Control> _controls = new List<Control>();
        private Point _start;

        public DragMoveProvider(IContainer container)
        {
            container.Add(this);
        }

        public bool CanExtend(object extendee)
        {
            return extendee is Control;
        }

        public bool GetEnableDragMove(Control control)
        {
            return _controls.Contains(control);
        }

        public void SetEnableDragMove(Control control, bool value)
        {
            if (value == _controls.Contains(control))
                return;

            if (value)
            {
                _controls.Add(control);
                control.MouseDown += OnMouseDown;
                control.MouseMove += OnMouseMove;
            }
            else
            {
                _controls.Remove(control);
                control.MouseDown -= OnMouseDown;
                control.MouseMove -= OnMouseMove;
            }
        }

        private void OnMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
                _start = Control.MousePosition;
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            var form = (sender as Control)?.FindForm();
            if (e.Button != MouseButtons.Left || form == null)
                return;

            var position = Control.MousePosition;
            form.Location = new Point(form.Left + position.X - _start.X, form.Top + position.Y - _start.Y);
            _start = position;
        }
    }
}
