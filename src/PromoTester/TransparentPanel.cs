/*
 * Draws nothing of its own, because both paint overrides are empty, and adds an extended style bit
 * when its window is created. InvalidateEx repaints the matching area of the parent.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PromoTester
{
    public class TransparentPanel : Panel
    {
		public TransparentPanel() : base()
		{
		}

		protected void InvalidateEx()
		{
			if (Parent == null)
				return;
			Rectangle rc = new Rectangle(Location, Size);
			// The true argument also invalidates the parent's child controls within that
			// rectangle.
			Parent.Invalidate(rc, true);
		}

		protected override CreateParams CreateParams
		{
			get
			{
				CreateParams cp = base.CreateParams;
				cp.ExStyle |= 0x20;
				return cp;
			}
		}

		protected override void OnPaintBackground(PaintEventArgs pevent)
		{
		}

		protected override void OnPaint(PaintEventArgs e)
		{
		}

    }
}
