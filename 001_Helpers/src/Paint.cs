/*
 * Adds border drawing to WinForms controls by attaching Paint handlers that draw over the client
 * rectangle on every repaint; the AttachBorderPainter forms only forward. Each call adds another
 * handler that is never removed, so calling twice draws the border twice.
 */
using System.Windows.Forms;
using System.Drawing;
using System.Windows;

namespace Helpers
{
    public static class Paint
    {
        public static void BorderPainterAttach(this Control C, ButtonBorderStyle style, Color color)
        {
            C.Paint += ((o, e) => ControlPaint.DrawBorder(e.Graphics, ((Control)o).ClientRectangle, color, style));
        }

        public static void BorderPainterAttach(this Control C, Border3DStyle style)
        {
            C.Paint += ((o, e) => ControlPaint.DrawBorder3D(e.Graphics, ((Control)o).ClientRectangle, style));
        }

        public static void AttachBorderPainter(this Control C, Border3DStyle style)
        {
            C.BorderPainterAttach(style);
        }

        public static void AttachBorderPainter(this Control C, ButtonBorderStyle style, Color color)
        {
            C.BorderPainterAttach(style, color);
        }
    }
}
