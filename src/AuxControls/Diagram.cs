using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AuxControls
{
	/// <summary>
	/// Draws data layers as curves in a plot area with a grid, tick values and axis labels.
	/// </summary>
	public class Diagram : Control, ISupportInitialize
	{
		/// <summary>How a layer's points are drawn.</summary>
		public enum CurveStyle
		{
			Lines	///< Points joined by straight lines
		}

		/// <summary>
		/// One curve of single precision values; x and y must have the same length. Lines is the
		/// only style, so style is not kept.
		/// </summary>
		public class SinglePrecDataLayer
		{
			internal readonly float[] X, Y;
			internal readonly Color Color;

			public SinglePrecDataLayer(float[] x, float[] y, Color color, CurveStyle style)
			{
				X = x;
				Y = y;
				Color = color;
			}
		}

		/// <summary>Layers drawn in this order, the last one on top.</summary>
		public List<SinglePrecDataLayer> Layers { get; } = new List<SinglePrecDataLayer>();
		/// <summary>Axis ranges; on a logarithmic axis they must be greater than zero.</summary>
		public float MinX { get; set; }
		public float MaxX { get; set; }
		public float MinY { get; set; }
		public float MaxY { get; set; }
		public bool LogX { get; set; }
		public bool LogY { get; set; }
		public string AxisLabelX { get; set; } = "";
		public string AxisLabelY { get; set; } = "";
		/// <summary>Space in pixels between the control's edges and the plot area.</summary>
		public int BorderLeft { get; set; }
		public int BorderTop { get; set; }
		public int BorderRight { get; set; }
		public int BorderBottom { get; set; }
		/// <summary>Background of the plot area.</summary>
		public Color DiagramColor { get; set; } = Color.White;
		public Color GridColor { get; set; } = Color.LightGray;
		public bool ShowGrid { get; set; }
		public Color SelectionColor { get; set; }

		public Diagram()
		{
			DoubleBuffered = true;
			ResizeRedraw = true;
		}

		public void BeginInit() { }

		public void EndInit() { Invalidate(); }

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Graphics g = e.Graphics;
			Rectangle area = new Rectangle(BorderLeft, BorderTop, Width - BorderLeft - BorderRight, Height - BorderTop - BorderBottom);
			if (area.Width <= 0 || area.Height <= 0)
				return;
			using (Brush background = new SolidBrush(DiagramColor))
				g.FillRectangle(background, area);
			using (Pen gridPen = new Pen(GridColor))
			using (Brush textBrush = new SolidBrush(ForeColor))
			{
				StringFormat centered = new StringFormat { Alignment = StringAlignment.Center };
				// Tick values stand below the plot area and left of it, the x label below them and
				// the y label in the top left corner of the plot area.
				foreach (float x in ShowGrid ? Ticks(MinX, MaxX, LogX) : new List<float>())
				{
					float px = MapX(x, area);
					g.DrawLine(gridPen, px, area.Top, px, area.Bottom);
					g.DrawString(x.ToString("G6"), Font, textBrush, px, area.Bottom + 2, centered);
				}
				foreach (float y in ShowGrid ? Ticks(MinY, MaxY, LogY) : new List<float>())
				{
					float py = MapY(y, area);
					g.DrawLine(gridPen, area.Left, py, area.Right, py);
					g.DrawString(y.ToString("G6"), Font, textBrush, area.Left - 2, py - Font.Height / 2,
						new StringFormat { Alignment = StringAlignment.Far });
				}
				g.DrawString(AxisLabelX, Font, textBrush, area.Left + area.Width / 2, area.Bottom + 2 + Font.Height, centered);
				g.DrawString(AxisLabelY, Font, textBrush, area.Left + 2, area.Top + 2);
			}
			// Curves are clipped to the plot area; a point that has no place on a logarithmic axis
			// breaks the curve.
			g.SetClip(area);
			foreach (SinglePrecDataLayer layer in Layers)
				using (Pen pen = new Pen(layer.Color))
				{
					List<PointF> points = new List<PointF>();
					for (int i = 0; i <= layer.X.Length; i++)
					{
						PointF p = i < layer.X.Length ? new PointF(MapX(layer.X[i], area), MapY(layer.Y[i], area)) : new PointF(float.NaN, 0);
						if (!float.IsNaN(p.X) && !float.IsNaN(p.Y) && !float.IsInfinity(p.X) && !float.IsInfinity(p.Y))
							points.Add(p);
						else
						{
							if (points.Count > 1)
								g.DrawLines(pen, points.ToArray());
							points.Clear();
						}
					}
				}
			g.ResetClip();
			using (Pen framePen = new Pen(ForeColor))
				g.DrawRectangle(framePen, area);
		}

		private static double Scale(float value, bool log)
		{
			return log ? Math.Log10(value) : value;
		}

		private float MapX(float x, Rectangle area)
		{
			return (float)(area.Left + (Scale(x, LogX) - Scale(MinX, LogX)) / (Scale(MaxX, LogX) - Scale(MinX, LogX)) * area.Width);
		}

		private float MapY(float y, Rectangle area)
		{
			return (float)(area.Bottom - (Scale(y, LogY) - Scale(MinY, LogY)) / (Scale(MaxY, LogY) - Scale(MinY, LogY)) * area.Height);
		}

		/// <summary>
		/// About five values from min to max at a step of 1, 2 or 5 times a power of ten; on a
		/// logarithmic axis the powers of ten. None for an empty or invalid range.
		/// </summary>
		private static List<float> Ticks(float min, float max, bool log)
		{
			List<float> ticks = new List<float>();
			if (!(max > min) || float.IsInfinity(max - min) || (log && min <= 0))
				return ticks;
			if (log)
			{
				for (double p = Math.Ceiling(Math.Log10(min)); p <= Math.Log10(max); p++)
					ticks.Add((float)Math.Pow(10, p));
				return ticks;
			}
			double step = Math.Pow(10, Math.Floor(Math.Log10((max - min) / 5.0)));
			double f = (max - min) / 5.0 / step;
			step *= f >= 5 ? 5 : f >= 2 ? 2 : 1;
			// Counting steps keeps zero and the other ticks exact.
			for (double k = Math.Ceiling(min / step); k * step <= max; k++)
				ticks.Add((float)(k * step));
			return ticks;
		}
	}
}
