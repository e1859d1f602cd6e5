namespace MelnoLia.AMS.Components.Dashboard;

/// <summary>
/// Types for the chart widget configuration dialog.
/// </summary>
public static class ChartWidgetTypes
{
    /// <summary>
    /// Chart series types for data visualisation widgets.
    /// </summary>
    public enum ChartSeriesType
    {
        /// <summary>
        /// Order sets the underlying integer values, so reordering changes any values stored as
        /// numbers.
        /// </summary>
        Donut,
        Bar,
        Line,
        Area
    }
}
