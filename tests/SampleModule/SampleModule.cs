using MelnoLia.AMS;
using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Models;
using MelnoLia.AMS.Components.Dashboard;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace SampleModule;

public class SampleModule : AppModuleBase, IServerModule
{
#if ALT
    public const string MenuText = "Sample page v2";
#else
    public const string MenuText = "Sample page";
#endif
    public override string Name { get; set; } = "Sample";
    public override Version Version => new(1, 0, 0);
    public override string Icon { get; set; } = "star";
    public override List<ModuleEndPoint> EndPoints { get; } =
    [
        new() { Text = MenuText, Path = "/sample", Type = EndPointType.Public, Anonymous = true },
        new() { Text = "Sample admin", Path = "/sample/admin", Type = EndPointType.Management, Roles = "Admin" },
        new() { Text = "Dashboard", Path = "/sample/dashboard", Type = EndPointType.Public, Anonymous = true },
        new() { Text = "Desktop", Path = "/sample/desktop", Type = EndPointType.Public, Anonymous = true },
        new() { Text = "Menu", Path = "/sample/menu", Type = EndPointType.Public, Anonymous = true },
        new() { Text = "Ping", Path = "/api/sample/ping", Type = EndPointType.Api, Anonymous = true },
        new() { Text = "Maintenance", Path = "/sample/maintenance", Type = EndPointType.Hidden },
        new() { Text = "Debug", Path = "/sample/debug", Type = EndPointType.Development },
    ];

    /// <summary>One widget of each kind; the list is kept so widget ids stay stable.</summary>
    public override List<ModuleWidget> Widgets { get; } =
    [
        new() { Id = "sample-stat", Title = "Orders", Category = "Sales", ComponentType = typeof(StatCard),
            Parameters = new() { ["Value"] = "42", ["Label"] = "Orders today", ["Icon"] = "shopping_cart" } },
        new() { Id = "sample-gauge", Title = "Load", Category = "System", RequiredRoles = "Admin", ComponentType = typeof(GaugeWidget),
            Parameters = new() { ["Value"] = "80", ["Label"] = "CPU" } },
        new() { Id = "sample-chart", Title = "Sales", Category = "Sales", ComponentType = typeof(ChartWidget<Point>),
            Parameters = new() { ["Data"] = new[] { new Point("Mon", 3), new Point("Tue", 5) }, ["ChartType"] = ChartWidgetTypes.ChartSeriesType.Bar } },
        new() { Id = "sample-activity", Title = "Activity", Category = "System", RefreshInterval = 5, ComponentType = typeof(ActivityWidget),
            Parameters = new() { ["Items"] = new[] { new ActivityWidget.ActivityItem { Title = "Order placed", Timestamp = DateTime.UtcNow } } } },
        new() { Id = "sample-broken", Title = "Broken", Category = "System", ComponentType = typeof(BrokenWidget) },
    ];

    public record Point(string Category, double Value);

    public void MapEndpoints(IEndpointRouteBuilder endpoints) =>
        endpoints.MapGet("/api/sample/ping", () => Results.Text("pong"));
}
