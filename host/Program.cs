/*
 * Configures and starts the web host. It registers the AMS, module repository, deployment, shell,
 * Radzen, Razor Pages, Blazor Server and SignalR services, a SQLite TenantDbContext and cookie
 * sign-in. The request pipeline runs peer-IP capture, static files, domain resolution, platform
 * setup and the tenant database step ahead of routing and authentication. Module and deployment
 * initialization are awaited after the build and before the host starts serving.
 */
using Microsoft.AspNetCore.Authentication.Cookies;
using MelnoLia.AMS.Host;
using Microsoft.EntityFrameworkCore;
using MelnoLia.AMS.Data;
using MelnoLia.AMS.Extensions;
using MelnoLia.AMS.Hubs;
using MelnoLia.AMS.Middleware;
using MelnoLia.AMS.Services;
using MelnoLia.ModuleRepository;
using Radzen;

var builder = WebApplication.CreateBuilder(args);
// Serve the static assets of the referenced libraries straight from the build output.
builder.WebHost.UseStaticWebAssets();
// Read once here only to decide whether the agent hub is mapped; a missing AMS section gives
// default options.
var amsOptions = builder.Configuration.GetSection("AMS").Get<AMSOptions>() ?? new AMSOptions();

builder.Services.AddMelnoLiaAMS(builder.Configuration, options => builder.Configuration.GetSection("AMS").Bind(options));
builder.Services.AddMelnoLiaModuleRepository();
builder.Services.AddDeploymentServices(builder.Configuration);
builder.Services.AddShellChrome();
builder.Services.AddRadzenComponents();
builder.Services.AddRazorPages();
builder.Services.AddServerSideBlazor();
builder.Services.AddSignalR();
// The connection string is taken from the scope's DomainContext each time a context is created, so
// each scope opens that domain's database.
builder.Services.AddDbContext<TenantDbContext>((sp, options) =>
    options.UseSqlite(sp.GetRequiredService<DomainContext>().ConnectionString));
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options =>
    {
        options.LoginPath = "/auth/login";
        options.Cookie.Name = "MelnoLiaAuth";
    });
builder.Services.AddAuthorization();

var app = builder.Build();

app.UseTruePeerIpCapture();
app.UseStaticFiles();
app.UseDomainResolution();
app.UsePlatformSetup();
app.UseTenantDatabase();
app.UseRouting();
// Must sit between UseRouting and UseAuthorization so endpoint policies see the signed-in user.
app.UseAuthentication();
app.UseAuthorization();
app.UseAntiforgery();

app.MapStaticAssets();
app.MapSignInStandIn();
app.MapRazorPages();
app.MapBlazorHub();
if (amsOptions.EnableAgentReconciler)
{
    app.MapHub<AgentHub>("/hubs/agents");
}
app.MapFallbackToPage("/_Host");

// Both awaits finish before Run, so requests are served only after modules and deployment are
// initialized.
await app.UseModuleInitializationAsync();
await app.Services.GetRequiredService<DeploymentConfigurationService>().InitializeDeploymentAsync();

app.Run();

public partial class Program;
