/*
 * Declares the callback signature that receives a sender together with a ColorChangedEventArgs
 * value.
 */
namespace AlriMex.BRIRERIAControls;

public delegate void ColorChangedEventHandler(object sender, ColorChangedEventArgs e);
