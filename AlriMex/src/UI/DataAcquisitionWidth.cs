/*
 * Three width choices numbered 0 to 2; zero, the default, defers to the pivot setting.
 */
namespace AlriMex.UI;

internal enum DataAcquisitionWidth
{
    RespectPivotSetting = 0,
    Wide = 1,
    Long = 2
}
