/*
 * Paints a grid cell as a row of equally wide slots, each with its own background, centred text
 * and optional side borders, from inside a cell-painting event. Draw first lets the grid paint
 * background, selection and focus, then draws the slots on top and adds a highlight frame when the
 * cell is selected. It lets the grid draw the border last and marks the event handled so the
 * default painting is skipped.
 */
using System.Windows.Forms;
using System.Drawing;

namespace UI
{
	public static class DataGridViewElementStatesExt
	{
		public static bool HasFlag(this DataGridViewElementStates keys, DataGridViewElementStates flag)
		{
			// True when any bit of flag is set in keys.
			return (keys & flag) != 0;
		}
	}

	public class TextDrawUnit
	{
		public Color BackColor = Color.White;
		public Color ForeColor = Color.Black;
		public string Text = "";
		public DrawBorder LeftBorder = null;
		public DrawBorder RightBorder = null;

		public static void Draw(DataGridViewCellPaintingEventArgs e, TextDrawUnit[] units, Font f)
		{
			DataGridViewPaintParts parts = DataGridViewPaintParts.Background | DataGridViewPaintParts.ErrorIcon | DataGridViewPaintParts.Focus | DataGridViewPaintParts.SelectionBackground;

			e.Paint(e.CellBounds, parts);

			RectangleF rect = e.CellBounds;
			Graphics g = e.Graphics;
			// Slots split the cell evenly: a 120-pixel cell with three units gets slots at X, X+40
			// and X+80, each 40 wide.
			float cellWidth = rect.Width / units.Length;

			RectangleF[] drawRects = new RectangleF[units.Length];
			for (int i = 0; i < units.Length; i++)
			{
				drawRects[i] = new RectangleF(rect.X+cellWidth*i, rect.Y, cellWidth, rect.Height);				

				string text = units[i].Text;
				Pen backPen = new Pen(units[i].BackColor);
				Pen forePen = new Pen(units[i].ForeColor);
				g.FillRectangle(backPen.Brush, drawRects[i]);
			
				SizeF textSize = g.MeasureString(text, f);
				float textY = drawRects[i].Y + (drawRects[i].Height - textSize.Height) / 2;
				// Text is centred in its slot using its measured size.
				float textX = drawRects[i].X + (drawRects[i].Width - textSize.Width) / 2;
				g.DrawString(text, f, forePen.Brush, new RectangleF(textX, textY, textSize.Width,textSize.Height));				
				backPen.Dispose();
				forePen.Dispose();
			
				// A thin gray line separates each slot from the one on its left.
				if (i > 0)
				{
					using (Pen separator = new Pen(Brushes.Gray, 0.01f))
						g.DrawLine(separator, drawRects[i].X, drawRects[i].Y, drawRects[i].X, drawRects[i].Bottom);
				}
				if (units[i].LeftBorder != null)
				{
					// The line is shifted in by half the pen width so the border stays inside the
					// slot: a 4-wide left border is drawn at X+2, covering X to X+4.
					using (Pen border = new Pen(units[i].LeftBorder.Color, units[i].LeftBorder.Width))
						g.DrawLine(border, drawRects[i].X+ (units[i].LeftBorder.Width / 2), drawRects[i].Y, drawRects[i].X+ (units[i].LeftBorder.Width/2), drawRects[i].Bottom);
				}
				if (units[i].RightBorder != null)
				{
					using (Pen border = new Pen(units[i].RightBorder.Color, units[i].RightBorder.Width))
						g.DrawLine(border, drawRects[i].Right- (units[i].RightBorder.Width / 2), drawRects[i].Y, drawRects[i].Right - (units[i].RightBorder.Width / 2), drawRects[i].Bottom);
				}
			}

			bool selected = e.State.HasFlag(DataGridViewElementStates.Selected);
			if (selected)
			{
				// Inset by one pixel and shrunk by three so that the 3-wide pen stays inside the
				// cell bounds.
				using (Pen highlight = new Pen(System.Drawing.SystemColors.Highlight, 3))
					g.DrawRectangle(highlight, e.CellBounds.Left+1, e.CellBounds.Top+1, e.CellBounds.Width - 3, e.CellBounds.Height - 3);
			}
			e.Paint(e.CellBounds, DataGridViewPaintParts.Border);

			e.Handled = true;
		}
	}

	public class DrawBorder
	{
		public float Width = 0;
		public Color Color = Color.Transparent;

		/// <summary>
		/// Width defaults to the same thin 0.01 pen that the separators use.
		/// </summary>
		public DrawBorder(Color clr, float w = 0.01f)
		{
			Width = w;
			Color = clr;
		}
	}
}
