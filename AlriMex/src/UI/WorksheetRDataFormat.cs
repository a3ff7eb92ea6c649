/*
 * Two worksheet data formats, with DataFrame as the zero default and VectorList as one.
 */
namespace AlriMex.UI;

internal enum WorksheetRDataFormat
{
    DataFrame = 0,
    VectorList = 1
}
