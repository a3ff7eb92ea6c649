/*
 * Paints tool strip backgrounds and the menu image margin in the plain control colour, over what
 * the professional renderer paints first. It keeps one lazily created brush, which Dispose
 * releases.
 */
namespace AlriMex.UI;

#region Using Directives

using System;
using System.Drawing;
using System.Windows.Forms;

#endregion

class AlriMexToolStripRenderer : ToolStripProfessionalRenderer, IDisposable
{
  /// <summary>
  /// Created on first paint and shared by both overrides. It is null again after Dispose, so a
  /// later paint creates a new brush.
  /// </summary>
  private Brush backgroundBrush;

  protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
  {
    base.OnRenderToolStripBackground(e);

    backgroundBrush ??= new SolidBrush(SystemColors.Control);
    e.Graphics.FillRectangle(backgroundBrush, e.AffectedBounds);
  }

  protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
  {
    base.OnRenderImageMargin(e);

    backgroundBrush ??= new SolidBrush(SystemColors.Control);
    e.Graphics.FillRectangle(backgroundBrush, e.AffectedBounds);
  }

  // Public implementation of Dispose pattern callable by consumers.
  public void Dispose()
  {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  public virtual void Dispose(bool disposeManaged)
  {
    if (backgroundBrush is null) return;

    backgroundBrush.Dispose();
    backgroundBrush = null;
  }
}
