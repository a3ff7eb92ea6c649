/*
 * Makes an auto-sized group box at least as tall as its frame plus its first child's preferred
 * height: a frame of 20 plus a child of 50 gives 70.
 */
namespace AlriMex.UI;

#region Using Directives

using System;
using System.Drawing;
using System.Windows.Forms;

#endregion

internal class SDGroupBox : GroupBox
{
  public override Size GetPreferredSize(Size proposedSize)
  {
    var baseSize = base.GetPreferredSize(proposedSize);
    if (AutoSize)
      baseSize.Height = Math.Max(baseSize.Height,
        Bounds.Height - DisplayRectangle.Height + (Controls.Count > 0 ? Controls[0].PreferredSize.Height : 0));

    return baseSize;
  }
}
