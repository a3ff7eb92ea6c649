/*
 * Draws a dark blue border around a picture box while it is selected and raises SelectedChanged
 * whenever the selection flag actually changes. A click only ever sets the flag and never clears
 * it.
 */
namespace AlriMex.UI;

#region Using Directives

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

#endregion

class SelectablePictureBox : PictureBox
{
  public delegate void SelectedChangedEventHandler(object sender, EventArgs e);
  public event SelectedChangedEventHandler SelectedChanged;

  private bool selected;

  [Description("Is the PictureBox selected?")]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  public bool Selected
  {
    get => selected;
    set
    {
      var wasSelected = selected;
      selected = value;
      // Setting the same value again neither repaints nor raises the event.
      if (wasSelected == selected) return;

      Invalidate();
      OnSelectedChanged(EventArgs.Empty);
    }
  }

  protected override void OnPaint(PaintEventArgs pe)
  {
    var rec = ClientRectangle;
    // When the box is not selected, the border takes the back colour so it blends in.
    var color = selected ? Color.DarkBlue : BackColor;

    ControlPaint.DrawBorder(pe.Graphics, rec, color, ButtonBorderStyle.Solid);
    base.OnPaint(pe);
  }

  protected virtual void OnSelectedChanged(EventArgs e)
    => SelectedChanged?.Invoke(this, e);

  protected override void OnClick(EventArgs e)
  {
    Selected = true;
    base.OnClick(e);
  }
}
