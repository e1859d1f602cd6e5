using MelnoLia.AMS;
using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Models;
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
    ];

    public void MapEndpoints(IEndpointRouteBuilder endpoints) =>
        endpoints.MapGet("/api/sample/ping", () => Results.Text("pong"));
}
