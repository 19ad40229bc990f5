/*
 * Draws icons as vector paths written in a fixed 24x24 design space, so one set of coordinates
 * fits any target rectangle. Each public glyph method builds fresh paths, then hands them to Fill
 * or Stroke, which map the path into the caller's rectangle with the Box matrix before painting.
 * Brand marks that take a `hole` colour paint their cut-outs as a second fill over the first, so
 * the later call must come after the shape it covers. The window glyphs Minimize and Close skip
 * the design space and draw directly in pixels.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Media;
using System.Windows.Forms;

namespace LordOfSeaLauncher
{
    // Glyphs drawn as vector paths (no images). Every function draws a
    // 24x24 design into the given rectangle at its own scale.
    public static class Glyphs
    {
        // Map a 24x24 design into `r`.
        static Matrix Box(RectangleF r)
        {
            // Matrix calls prepend by default, so the scale runs before the translate. Design
            // point (12,12) in r = (10,20,48,48) scales by 2 to (24,24), then moves to (34,44).
            var m = new Matrix();
            m.Translate(r.X, r.Y);
            m.Scale(r.Width / 24f, r.Height / 24f);
            return m;
        }

        /// <summary>
        /// Transform rewrites the path's own points, so a path passed here is left in rectangle
        /// coordinates. Passing it again would scale it twice, which is why every glyph builds a
        /// new path for each call.
        /// </summary>
        static void Fill(Graphics g, GraphicsPath p, RectangleF r, Color c)
        {
            using (var m = Box(r)) p.Transform(m);
            using (var b = new SolidBrush(c)) g.FillPath(b, p);
        }

        /// <summary>
        /// Pen width is given in design units and scaled by r.Width / 24 only. A width of 1.8 in a
        /// 48-pixel-wide rectangle becomes 3.6 pixels, and a non-square rectangle takes its stroke
        /// thickness from the horizontal scale.
        /// </summary>
        static void Stroke(Graphics g, GraphicsPath p, RectangleF r, Color c, float w)
        {
            using (var m = Box(r)) p.Transform(m);
            using (var pen = new Pen(c, w * r.Width / 24f)
            {
                LineJoin = LineJoin.Round,
                StartCap = LineCap.Round,
                EndCap = LineCap.Round
            }) g.DrawPath(pen, p);
        }

        // ---- Brand marks (flat paint, with holes painted in a second colour) ----

        public static void Website(Graphics g, RectangleF r, Color c)
        {
            using (var p = new GraphicsPath())
            {
                p.AddEllipse(3f, 3f, 18f, 18f);                   // globe
                // StartFigure opens a separate subpath, so each meridian and latitude line is
                // stroked alone and not joined to the end of the previous figure.
                p.StartFigure(); p.AddEllipse(8f, 3f, 8f, 18f);   // meridian
                p.StartFigure(); p.AddLine(3.5f, 12f, 20.5f, 12f); // equator
                p.StartFigure(); p.AddLine(5, 7.5f, 19, 7.5f);
                p.StartFigure(); p.AddLine(5, 16.5f, 19, 16.5f);
                Stroke(g, p, r, c, 1.6f);
            }
        }

        public static void Discord(Graphics g, RectangleF r, Color c, Color hole)
        {
            using (var p = new GraphicsPath())
            {
                // The outline runs clockwise through consecutive segments whose endpoints meet.
                // CloseFigure then joins the last curve back to the first point at (5.6, 6.4),
                // giving one closed region to fill.
                p.AddBezier(5.6f, 6.4f, 7, 5.6f, 8.3f, 5.2f, 9.4f, 5);
                p.AddLine(9.4f, 5, 10f, 6.2f);
                p.AddLine(10f, 6.2f, 14f, 6.2f);
                p.AddLine(14f, 6.2f, 14.6f, 5);
                p.AddBezier(14.6f, 5f, 15.7f, 5.2f, 17f, 5.6f, 18.4f, 6.4f);
                p.AddBezier(18.4f, 6.4f, 20.6f, 9.7f, 21.6f, 13.2f, 21.3f, 16.6f);
                p.AddBezier(21.3f, 16.6f, 19.8f, 17.7f, 18.3f, 18.5f, 16.7f, 19f);
                p.AddLine(16.7f, 19f, 15.6f, 17.3f);
                p.AddBezier(15.6f, 17.3f, 13.2f, 18f, 10.8f, 18f, 8.4f, 17.3f);
                p.AddLine(8.4f, 17.3f, 7.3f, 19f);
                p.AddBezier(7.3f, 19f, 5.7f, 18.5f, 4.2f, 17.7f, 2.7f, 16.6f);
                p.AddBezier(2.7f, 16.6f, 2.4f, 13.2f, 3.4f, 9.7f, 5.6f, 6.4f);
                p.CloseFigure();
                Fill(g, p, r, c);
            }
            // The two eyes are holes, not fills.
            using (var eyes = new GraphicsPath())
            {
                // These ellipses are filled after the body so the `hole` colour lands on top of
                // it.
                eyes.AddEllipse(7.4f, 10.6f, 3.4f, 3.8f);
                eyes.AddEllipse(13.2f, 10.6f, 3.4f, 3.8f);
                Fill(g, eyes, r, hole);
            }
        }

        public static void YouTube(Graphics g, RectangleF r, Color c, Color hole)
        {
            // The body is the rounded rectangle from RoundedUnits. Radius 3.8 on a 20x13 box gives
            // a corner diameter of 7.6, which is below the 13 limit, so it is not clamped.
            using (var p = RoundedUnits(2f, 5.5f, 20f, 13f, 3.8f)) Fill(g, p, r, c);
            using (var play = new GraphicsPath())
            {
                play.AddPolygon(new[] { new PointF(10, 9), new PointF(10, 15), new PointF(15.2f, 12) });
                Fill(g, play, r, hole);
            }
        }

        public static void Instagram(Graphics g, RectangleF r, Color c)
        {
            // Instagram has no `hole` parameter. The frame and ring are stroked, so the inside
            // stays unpainted, and only the small corner dot is filled.
            using (var p = RoundedUnits(3.5f, 3.5f, 17f, 17f, 5f)) Stroke(g, p, r, c, 1.8f);
            using (var ring = new GraphicsPath())
            {
                ring.AddEllipse(8f, 8f, 8f, 8f);
                Stroke(g, ring, r, c, 1.8f);
            }
            using (var dot = new GraphicsPath())
            {
                dot.AddEllipse(16.1f, 6.1f, 1.9f, 1.9f);
                Fill(g, dot, r, c);
            }
        }

        public static void Facebook(Graphics g, RectangleF r, Color c, Color hole)
        {
            using (var p = new GraphicsPath())
            {
                p.AddEllipse(2.5f, 2.5f, 19f, 19f);
                Fill(g, p, r, c);
            }
            using (var f = new GraphicsPath())
            {
                // The letter runs from the disc's lower edge upward and closes back on itself. It
                // is filled in `hole` over the disc painted just above.
                f.AddLine(13.4f, 21.4f, 13.4f, 13.2f);
                f.AddLine(13.4f, 13.2f, 15.6f, 13.2f);
                f.AddLine(15.6f, 13.2f, 15.9f, 10.6f);
                f.AddLine(15.9f, 10.6f, 13.4f, 10.6f);
                f.AddLine(13.4f, 10.6f, 13.4f, 9.2f);
                f.AddBezier(13.4f, 9.2f, 13.4f, 8.4f, 13.8f, 8, 14.7f, 8f);
                f.AddLine(14.7f, 8, 16, 8);
                f.AddLine(16, 8, 16, 5.7f);
                f.AddBezier(16f, 5.7f, 15.4f, 5.6f, 14.8f, 5.5f, 14.1f, 5.5f);
                f.AddBezier(14.1f, 5.5f, 11.9f, 5.5f, 10.6f, 6.8f, 10.6f, 9f);
                f.AddLine(10.6f, 9f, 10.6f, 10.6f);
                f.AddLine(10.6f, 10.6f, 8.3f, 10.6f);
                f.AddLine(8.3f, 10.6f, 8.3f, 13.2f);
                f.AddLine(8.3f, 13.2f, 10.6f, 13.2f);
                f.AddLine(10.6f, 13.2f, 10.6f, 21.4f);
                f.CloseFigure();
                Fill(g, f, r, hole);
            }
        }

        // ---- UI glyphs ------------------------------------------------------

        public static void Refresh(Graphics g, RectangleF r, Color c)
        {
            using (var p = new GraphicsPath())
            {
                // The arc starts at -60° and sweeps 300°, ending at 240° and leaving a gap across
                // the top. Its start point is about (15.5, 5.9), which is where the arrowhead
                // below sits.
                p.AddArc(5f, 5f, 14f, 14f, -60f, 300f);
                Stroke(g, p, r, c, 1.8f);
            }
            using (var head = new GraphicsPath())
            {
                head.AddPolygon(new[] { new PointF(16.2f, 2.9f), new PointF(16.9f, 8.6f), new PointF(11.6f, 7f) });
                Fill(g, head, r, c);
            }
        }

        public static void Pause(Graphics g, RectangleF r, Color c)
        {
            using (var p = new GraphicsPath())
            {
                // Both bars sit in one path, so a single FillPath paints them.
                p.AddRectangle(new RectangleF(7f, 6f, 3.2f, 12f));
                p.AddRectangle(new RectangleF(13.8f, 6f, 3.2f, 12f));
                Fill(g, p, r, c);
            }
        }

        public static void Check(Graphics g, RectangleF r, Color c)
        {
            using (var p = new GraphicsPath())
            {
                p.AddEllipse(2.5f, 2.5f, 19f, 19f);
                Stroke(g, p, r, c, 1.8f);
            }
            using (var tick = new GraphicsPath())
            {
                // AddLines makes one open polyline. With the round caps and joins from Stroke, the
                // tick's ends and corner come out rounded, and the tick is drawn slightly heavier
                // than the circle.
                tick.AddLines(new[] { new PointF(7.6f, 12.4f), new PointF(10.6f, 15.3f), new PointF(16.6f, 9.1f) });
                Stroke(g, tick, r, c, 2f);
            }
        }

        public static void Warning(Graphics g, RectangleF r, Color c)
        {
            using (var p = new GraphicsPath())
            {
                // CloseFigure adds the third side back to the apex, so the triangle is stroked as
                // a closed outline with a rounded join at each corner.
                p.AddLines(new[] { new PointF(12, 3), new PointF(22, 20.5f), new PointF(2, 20.5f) });
                p.CloseFigure();
                Stroke(g, p, r, c, 1.8f);
            }
            using (var bang = new GraphicsPath())
            {
                bang.AddLine(12f, 9.5f, 12f, 14.2f);
                Stroke(g, bang, r, c, 2f);
            }
            using (var dot = new GraphicsPath())
            {
                dot.AddEllipse(10.85f, 16.2f, 2.3f, 2.3f);
                Fill(g, dot, r, c);
            }
        }

        public static void Info(Graphics g, RectangleF r, Color c)
        {
            using (var p = new GraphicsPath())
            {
                p.AddEllipse(2.5f, 2.5f, 19f, 19f);
                Stroke(g, p, r, c, 1.8f);
            }
            using (var bar = new GraphicsPath())
            {
                bar.AddLine(12f, 11f, 12f, 16.8f);
                Stroke(g, bar, r, c, 2f);
            }
            using (var dot = new GraphicsPath())
            {
                dot.AddEllipse(10.85f, 6.6f, 2.3f, 2.3f);
                Fill(g, dot, r, c);
            }
        }

        public static void PauseCircle(Graphics g, RectangleF r, Color c)
        {
            using (var p = new GraphicsPath())
            {
                p.AddEllipse(2.5f, 2.5f, 19f, 19f);
                Stroke(g, p, r, c, 1.8f);
            }
            using (var bars = new GraphicsPath())
            {
                bars.AddLine(10f, 8.5f, 10f, 15.5f);
                bars.StartFigure(); bars.AddLine(14f, 8.5f, 14f, 15.5f);
                Stroke(g, bars, r, c, 2f);
            }
        }

        // Download spinner arc. The caller advances `angle` over time.
        public static void Spinner(Graphics g, RectangleF r, Color track, Color c, float angle)
        {
            using (var p = new GraphicsPath())
            {
                // A full track circle is drawn first. The moving arc then uses the same bounds, so
                // it lies exactly on the track.
                p.AddEllipse(3.5f, 3.5f, 17f, 17f);
                Stroke(g, p, r, track, 2f);
            }
            using (var arc = new GraphicsPath())
            {
                // `angle` is in degrees, measured clockwise from the positive x axis in screen
                // coordinates. The highlighted segment always covers 100°.
                arc.AddArc(3.5f, 3.5f, 17f, 17f, angle, 100f);
                Stroke(g, arc, r, c, 2f);
            }
        }

        // Window minimize / close lines, drawn straight into `r`.
        public static void Minimize(Graphics g, RectangleF r, Color c, float px)
        {
            // `px` is an absolute pen width in pixels and is not scaled. The line runs across the
            // vertical middle of `r`.
            using (var pen = new Pen(c, px))
                g.DrawLine(pen, r.X, r.Y + r.Height / 2f, r.Right, r.Y + r.Height / 2f);
        }

        public static void Close(Graphics g, RectangleF r, Color c, float px)
        {
            using (var pen = new Pen(c, px))
            {
                // The two diagonals cross at the centre of `r` and reach all four corners exactly.
                g.DrawLine(pen, r.Left, r.Top, r.Right, r.Bottom);
                g.DrawLine(pen, r.Right, r.Top, r.Left, r.Bottom);
            }
        }

        /// <summary>
        /// Takes design-unit coordinates and returns a path that has not been transformed. The
        /// calling glyph's Fill or Stroke then maps it into the target rectangle.
        /// </summary>
        static GraphicsPath RoundedUnits(float x, float y, float w, float h, float rad)
        {
            return Rounded(new RectangleF(x, y, w, h), rad);
        }

        // Rounded rectangle; corner diameter is clamped to the smaller side.
        public static GraphicsPath Rounded(RectangleF r, float rad)
        {
            // Clamping stops opposite arcs from overlapping. For rad 10 on a 20x13 box, d =
            // min(20, 13) = 13, so the short ends become full semicircles.
            float d = Math.Min(rad * 2f, Math.Min(r.Width, r.Height));
            var p = new GraphicsPath();
            // A zero or negative radius, or an empty rectangle, gives d <= 0, and the result is a
            // plain rectangle.
            if (d <= 0f)
            {
                p.AddRectangle(r);
                return p;
            }
            // The arcs run clockwise from the top-left corner. GDI+ joins consecutive arcs with
            // straight edges, and CloseFigure supplies the final left edge. The caller owns and
            // disposes the returned path.
            p.AddArc(r.X, r.Y, d, d, 180f, 90f);
            p.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            p.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            p.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            p.CloseFigure();
            return p;
        }
    }
}
