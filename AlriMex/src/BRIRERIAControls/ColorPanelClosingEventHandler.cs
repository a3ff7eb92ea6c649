/*
 * Declares an internal callback signature that takes a sender and a plain EventArgs value.
 */
using System;

namespace AlriMex.BRIRERIAControls;

internal delegate void ColorPanelClosingEventHandler(object sender, EventArgs e);
