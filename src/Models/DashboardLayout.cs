namespace MelnoLia.AMS.Models;

/// <summary>
/// A user's dashboard: which widgets are placed, in order, and where.
/// </summary>
public class DashboardLayout
{
    public string LayoutId { get; set; } = "default";
    public List<DashboardWidgetPlacement> Widgets { get; set; } = new();
}

/// <summary>
/// Grid position and size of one widget; X and Y stay unset until the grid reports them.
/// </summary>
public class DashboardWidgetPlacement
{
    public string WidgetId { get; set; } = string.Empty;
    public int? X { get; set; }
    public int? Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}
