/*
 * Two label draw directions numbered from 1, so zero names neither direction.
 */
namespace AlriMex.UI;

public enum VerticalLabelDrawMode
{
    BottomUp = 1,
    TopDown = 2
}
