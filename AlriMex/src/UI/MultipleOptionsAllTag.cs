namespace AlriMex.UI;

//{SD5.0}
//******************************************************************************
// All tag for a multiple choice tag selector
//******************************************************************************
public class MultipleOptionsAllTag
{
    /// <summary>
    /// Flag carried by the all choice of a multiple choice selector.
    /// </summary>
    public bool Changing { get; set; }
}
