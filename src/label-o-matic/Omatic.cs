// Omatic.cs
// The program's look: colours, fonts, a blank placeholder icon (no art exists), rounded panels, buttons and the header.

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LabelOMatic {
    /// <summary>
    /// Shared, read-only look values and small factories; Body and Field build a new object on
    /// every call, so the caller owns what they return.
    /// </summary>
    public static class Omatic {
        /// <summary>
        /// Created once, when the class is first used, and shared by every window that sets it.
        /// </summary>
        public static readonly Icon AppIcon = Icon.FromHandle(new Bitmap(32, 32).GetHicon());
        public static readonly Color Ink = Color.FromArgb(34, 34, 34), Paper = Color.FromArgb(242, 240, 235), PaperStrong = Color.White, Muted = Color.FromArgb(110, 110, 110);
        /// <summary>
        /// Nothing is cached, so each caller gets its own Font to keep or dispose.
        /// </summary>
        public static Font Body(float size, bool bold = false) { return new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular); }
        public static RoundPanel Field(Control control, bool multiline = false) {
            // Single-line boxes get 9 px of top padding so their text sits lower in the rounded
            // frame; multiline boxes get 4 px on every side.
            RoundPanel field = new RoundPanel { Dock = DockStyle.Fill, Padding = multiline ? new Padding(4) : new Padding(4, 9, 4, 0), Margin = new Padding(0, 2, 0, 2) };
            field.Controls.Add(control);
            return field;
        }
    }
    public class RoundPanel : Panel {
        /// <summary>
        /// ControlStyles.SupportsTransparentBackColor must be set before BackColor becomes
        /// Transparent, or setting it throws; ResizeRedraw repaints on every resize because the
        /// corners depend on the size.
        /// </summary>
        public RoundPanel() { SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true); BackColor = Color.Transparent; }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            using (GraphicsPath path = new GraphicsPath()) using (SolidBrush fill = new SolidBrush(Omatic.PaperStrong)) using (Pen border = new Pen(Color.FromArgb(214, 210, 200))) {
                // w and h are one less than the size so the right and bottom border fall inside
                // the control; r is the arc's box, giving 6 px corners. A 200×30 panel gives w
                // 199, h 29.
                int r = 12, w = Width - 1, h = Height - 1;
                // The arcs run clockwise from the top left; GraphicsPath joins them with straight
                // edges, and CloseFigure adds the last one.
                path.AddArc(0, 0, r, r, 180, 90); path.AddArc(w - r, 0, r, r, 270, 90); path.AddArc(w - r, h - r, r, r, 0, 90); path.AddArc(0, h - r, r, r, 90, 90); path.CloseFigure();
                // Fill first, so the border line stays visible on top.
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; e.Graphics.FillPath(fill, path); e.Graphics.DrawPath(border, path);
            }
        }
    }
    public class OmaticButton : Button {
        private bool primary;
        /// <summary>
        /// Goes through the property so the non-primary colours are applied at construction.
        /// </summary>
        public OmaticButton() { FlatStyle = FlatStyle.Flat; FlatAppearance.BorderColor = Omatic.Muted; Primary = false; }
        /// <summary>
        /// Swaps ink and paper: dark face with light text when true.
        /// </summary>
        public bool Primary { get { return primary; } set { primary = value; BackColor = value ? Omatic.Ink : Omatic.PaperStrong; ForeColor = value ? Omatic.PaperStrong : Omatic.Ink; } }
    }
    public class BrandHeader : Label {
        public BrandHeader() { Text = "label-o-matic"; Font = Omatic.Body(16f, true); ForeColor = Omatic.Ink; BackColor = Color.Transparent; TextAlign = ContentAlignment.MiddleLeft; }
    }
}
