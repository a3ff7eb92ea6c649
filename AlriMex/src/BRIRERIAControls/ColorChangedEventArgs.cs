/*
 * Event data holding one Color, fixed when the args are created.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AlriMex.BRIRERIAControls;

public class ColorChangedEventArgs(Color color) : EventArgs
{
    public Color Color { get; } = color;
}
