/*
 * Pairs a fixed color with a settable fill style that defaults to solid; Black is one shared
 * instance, so setting its FillStyle changes it for every user.
 */
namespace AlriMex.Charting;

public class BrushDescriptor {
    public BrushDescriptor(ColorDescriptor color) {
        Color = color;
    }

    public ColorDescriptor Color { get; }

    public FillStyle FillStyle { get; set; } = FillStyle.Solid;

    public static BrushDescriptor Black { get; } = new BrushDescriptor(ColorDescriptor.Black);
}
