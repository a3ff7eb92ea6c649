/*
 * Renders a system-style tool strip whose overflow button and named buttons are drawn as vector
 * line art instead of bitmaps. Each glyph is laid out on a 24 by 24 unit grid that a graphics
 * transform maps onto the item, so it scales with the button size. The graphics state is saved
 * first and restored in a finally block, so later items are painted without the transform or
 * smoothing. Items whose names are not recognised fall back to the base renderer's images.
 */
namespace AlriMex.UI;

#region Using Directives

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

#endregion

sealed class SharpToolbarRenderer : ToolStripSystemRenderer
{
  protected override void OnRenderOverflowButtonBackground(ToolStripItemRenderEventArgs e)
  {
    // Fills the whole item before the dots are drawn, using a lighter colour while the item is
    // selected.
    var bounds = new Rectangle(Point.Empty, e.Item.Size);
    using var brush = new SolidBrush(e.Item.Selected
      ? SystemColors.ControlLight
      : SystemColors.Control);

    e.Graphics.FillRectangle(brush, bounds);
    var previousState = e.Graphics.Save();

    try
    {
      // Leaves a 2-pixel margin on each side and keeps the grid square. For a 16 by 25 button the
      // scale is 12, the offset is 2 by 6.5, and each grid unit is half a pixel.
      var scale = Math.Min(bounds.Width - 4, bounds.Height - 4);
      e.Graphics.TranslateTransform((bounds.Width - scale) / 2f, (bounds.Height - scale) / 2f);
      e.Graphics.ScaleTransform(scale / 24f, scale / 24f);
      e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
      using var pen = new Pen(SystemColors.ControlText, 1.8f);

      // Draws three dots of diameter 2, centred at x 4, 12 and 20 on row 12 of the grid.
      foreach (var x in new[] { 4, 12, 20 })
        e.Graphics.DrawEllipse(pen, x - 1, 11, 2, 2);
    }
    finally
    {
      e.Graphics.Restore(previousState);
    }
  }

  protected override void OnRenderItemImage(ToolStripItemImageRenderEventArgs e)
  {
    // This list must match the cases in DrawSymbol: a name listed here but not drawn there would
    // show an empty image slot.
    switch (e.Item.Name)
    {
      case "newToolStripButton":
      case "cutToolStripButton":
      case "runToolStripButton":
      case "openToolStripButton":
      case "saveToolStripButton":
      case "copyToolStripButton":
      case "helpToolStripButton":
      case "findToolStripButton":
      case "undoToolStripButton":
      case "redoToolStripButton":
      case "printToolStripButton":
      case "pasteToolStripButton":
      case "rPlusToolStripButton":
      case "analyseToolStripButton":
      case "rToolStripButton":
      case "aiToolStripButton":
        DrawSymbol(e);
        return;
    }

    base.OnRenderItemImage(e);
  }

  private static void DrawSymbol(ToolStripItemImageRenderEventArgs e)
  {
    var bounds = e.ImageRectangle;
    // An empty image rectangle has no room for a glyph, so the item is left blank.
    if (bounds.Width <= 0 || bounds.Height <= 0) return;

    var g = e.Graphics;
    var previousState = g.Save();

    try
    {
      // Transforms apply to later drawing in the reverse of the order they are set, so grid points
      // are scaled to the rectangle size and then shifted to its corner. For example, a 16 by 16
      // image at 4,3 maps grid point 12,12 to 12,11.
      g.TranslateTransform(bounds.X, bounds.Y);
      g.ScaleTransform(bounds.Width / 24f, bounds.Height / 24f);
      g.SmoothingMode = SmoothingMode.AntiAlias;
      // The stroke width is in grid units, so it thickens with the image. Disabled items draw in
      // the gray text colour.
      using var pen = new Pen(e.Item.Enabled
        ? SystemColors.ControlText
        : SystemColors.GrayText, 1.8f)
      {
        StartCap = LineCap.Round,
        EndCap = LineCap.Round,
        LineJoin = LineJoin.Round,
      };

      switch (e.Item.Name)
      {
        case "newToolStripButton":
          Lines(new PointF(14, 3), new PointF(5, 3), new PointF(5, 21), new PointF(19, 21),
            new PointF(19, 8), new PointF(14, 3), new PointF(14, 8), new PointF(19, 8));
          Line(8, 13, 16, 13); Line(8, 17, 14, 17);
          break;
        case "undoToolStripButton":
        case "redoToolStripButton":
          // Redo is undo mirrored: flipping x and shifting by 24 maps grid x to 24 minus x, so the
          // arrow tip at x 3 lands at x 21.
          if (e.Item.Name == "redoToolStripButton")
          {
            g.TranslateTransform(24, 0);
            g.ScaleTransform(-1, 1);
          }

          Lines(new PointF(8, 4), new PointF(3, 9), new PointF(8, 14));
          // The shaft runs right from the arrow tip and curves back down through a cubic Bezier
          // whose control points bulge out to x 23.
          using (var path = new GraphicsPath())
          {
            path.AddLine(3, 9, 14, 9);
            path.AddBezier(14, 9, 23, 9, 23, 21, 14, 21);
            g.DrawPath(pen, path);
          }

          break;
        case "runToolStripButton":
          Lines(new PointF(7, 3), new PointF(21, 12), new PointF(7, 21), new PointF(7, 3));
          break;
        case "openToolStripButton":
          Lines(new PointF(3, 18), new PointF(3, 5), new PointF(9, 5),
            new PointF(11, 8), new PointF(20, 8), new PointF(20, 11));
          Lines(new PointF(3, 20), new PointF(6, 11), new PointF(22, 11),
            new PointF(19, 20), new PointF(3, 20));
          break;
        case "saveToolStripButton":
          Lines(new PointF(4, 3), new PointF(17, 3), new PointF(21, 7),
            new PointF(21, 21), new PointF(3, 21), new PointF(3, 3), new PointF(4, 3));
          Lines(new PointF(7, 3), new PointF(7, 9), new PointF(16, 9), new PointF(16, 3));
          Lines(new PointF(7, 21), new PointF(7, 14), new PointF(17, 14), new PointF(17, 21));
          break;
        case "printToolStripButton":
          Lines(new PointF(7, 8), new PointF(7, 3), new PointF(17, 3), new PointF(17, 8));
          Lines(new PointF(6, 17), new PointF(3, 17), new PointF(3, 8),
            new PointF(21, 8), new PointF(21, 17), new PointF(18, 17));
          Rect(7, 14, 10, 7);
          Line(17, 11, 18, 11);
          break;
        case "cutToolStripButton":
          g.DrawEllipse(pen, 3, 3, 6, 6);
          g.DrawEllipse(pen, 3, 15, 6, 6);
          Line(8, 8, 20, 20);
          Line(8, 16, 20, 4);
          break;
        case "copyToolStripButton":
          Lines(new PointF(7, 16), new PointF(3, 16), new PointF(3, 3),
            new PointF(15, 3), new PointF(15, 7));
          Rect(8, 8, 13, 13);
          break;
        case "pasteToolStripButton":
          Lines(new PointF(8, 5), new PointF(4, 5), new PointF(4, 21),
            new PointF(20, 21), new PointF(20, 5), new PointF(16, 5));
          Rect(8, 3, 8, 4);
          Line(8, 12, 16, 12);
          Line(8, 16, 14, 16);
          break;
        case "helpToolStripButton":
          g.DrawEllipse(pen, 2.5f, 2.5f, 19, 19);
          using (var path = new GraphicsPath())
          {
            path.AddBezier(8.5f, 8, 8.5f, 4.5f, 16, 4.5f, 16, 8.5f);
            path.AddBezier(16, 8.5f, 16, 11, 12, 11, 12, 14);
            g.DrawPath(pen, path);
          }

          // A 0.2-unit stroke with round caps renders as the question mark's dot.
          Line(12, 17, 12, 17.2f);
          break;
        case "analyseToolStripButton":
          Lines(new PointF(3, 4), new PointF(3, 20), new PointF(21, 20));
          Line(7, 16, 7, 11); Line(12, 16, 12, 6); Line(17, 16, 17, 9);
          break;
        case "findToolStripButton":
          g.DrawEllipse(pen, 3, 3, 12, 12);
          Line(14, 14, 21, 21);
          break;
        case "rToolStripButton":
          Lines(new PointF(7, 21), new PointF(7, 3), new PointF(13, 3));
          using (var path = new GraphicsPath())
          {
            path.AddBezier(13, 3, 19.5f, 3, 19.5f, 12, 13, 12);
            g.DrawPath(pen, path);
          }

          Line(7, 12, 13, 12);
          Line(12.5f, 12, 18.5f, 21);
          break;
        case "rPlusToolStripButton":
          Lines(new PointF(3, 20), new PointF(3, 4), new PointF(8, 4));
          using (var path = new GraphicsPath())
          {
            path.AddBezier(8, 4, 15, 4, 15, 12, 8, 12);
            g.DrawPath(pen, path);
          }

          Line(3, 12, 8, 12);
          Line(8, 12, 14, 20);
          Line(16, 12, 23, 12);
          Line(19.5f, 8.5f, 19.5f, 15.5f);
          break;
        case "aiToolStripButton":
          Lines(new PointF(2, 20), new PointF(8, 4), new PointF(14, 20));
          Line(4.25f, 14, 11.75f, 14);
          Line(18, 4, 22, 4); Line(20, 4, 20, 20); Line(18, 20, 22, 20);
          break;
      }

      // These local helpers capture g and pen, so each case draws with the current transform and
      // stroke.
      void Line(float x1, float y1, float x2, float y2)
        => g.DrawLine(pen, x1, y1, x2, y2);

      void Lines(params PointF[] points)
        => g.DrawLines(pen, points);

      void Rect(float x, float y, float width, float height)
        => g.DrawRectangle(pen, x, y, width, height);
    }
    finally
    {
      // Restoring also removes the redo mirror, which was added after the save.
      g.Restore(previousState);
    }
  }
}
