/*
 * Options object that always reports "ConvertUnits" as its filler name and holds no other state.
 */
namespace AlriMex.Builtins;

using AlriMex.Templates;

public class ConvertUnitsOptions : IFillable
{
	public string FillerToUse
	{
		get
		{
			return "ConvertUnits";
		}
	}

	public ConvertUnitsOptions()
	{
	}
}
