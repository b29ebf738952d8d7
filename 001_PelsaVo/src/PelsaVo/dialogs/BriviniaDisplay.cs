using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PelsaVo
{
    /// <summary>
    /// Shows a Brivinia picture and records the points the user clicks on it, which make the
    /// Brivinia password. A new picture clears the points.
    /// </summary>
    public class BriviniaDisplay : Control
    {
        private Image preview;
        private List<Point> points = new List<Point>();

        public BriviniaDisplay()
        {
            this.Size = new Size(200, 200);
            this.DoubleBuffered = true;
            this.Cursor = Cursors.Cross;
        }

        public Image Preview
        {
            get { return preview; }
            set
            {
                // A copy: the image may come from a stream that is closed since, which Mono
                // does not draw.
                preview = value == null ? null : new Bitmap(value);
                points.Clear();
                Invalidate();
            }
        }

        /// <summary>
        /// The points clicked, in order; null when none.
        /// </summary>
        public Point[] GetPoints()
        {
            return points.Count > 0 ? points.ToArray() : null;
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (preview != null && e.X >= 0 && e.Y >= 0 && e.X < 200 && e.Y < 200)
            {
                points.Add(e.Location);
                Invalidate();
            }
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.White);
            if (preview != null) e.Graphics.DrawImage(preview, 0, 0, 200, 200);
            foreach (Point p in points)
            {
                e.Graphics.FillEllipse(Brushes.Red, p.X - 4, p.Y - 4, 8, 8);
            }
            e.Graphics.DrawRectangle(Pens.Gray, 0, 0, Width - 1, Height - 1);
            base.OnPaint(e);
        }
    }
}
