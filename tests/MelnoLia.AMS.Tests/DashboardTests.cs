/*
 * bUnit tests of the dashboard shell, the widget host and the gauge widget. Each test builds its
 * context with Context. It registers AMS services without module auto-registration or hot reload,
 * plus Radzen. JS interop is loose, with stubbed answers for the GridStack check, element sizes
 * and the stored layout of user "ann". Authorization is faked with the given roles, and the sample
 * module is registered so its widgets exist. The tests check which widgets are shown, how a stored
 * layout merges with registered widgets, parameter coercion, gauge colours, and how the host
 * handles a widget that fails.
 */
using System.Text.Json;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MelnoLia.AMS.Components;
using MelnoLia.AMS.Components.Dashboard;
using MelnoLia.AMS.Extensions;
using MelnoLia.AMS.Models;
using MelnoLia.AMS.Services;
using Radzen;
using Xunit;

namespace MelnoLia.AMS.Tests;

/// <summary>The dashboard shell, its widget host and widgets.</summary>
public class DashboardTests
{
    private static BunitContext Context(string roles, string? storedLayout = null, bool gridStack = false)
    {
        // The timeout is static, so it applies to every bUnit context in the process.
        BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        var ctx = new BunitContext();
        ctx.Services.AddMelnoLiaAMS(null, o => { o.AutoRegisterModules = false; o.EnableHotReload = false; });
        ctx.Services.AddRadzenComponents();
        // In loose mode, JS calls with no setup return default values instead of throwing.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // With true, the shell takes the GridStack path: it renders .grid-stack and calls
        // MelnoLiaDashboard.init, as the first test checks.
        ctx.JSInterop.Setup<bool>("eval", _ => true).SetResult(gridStack);
        // Any Rect lookup, such as an element's size, returns 200 by 200.
        ctx.JSInterop.Setup<Radzen.Blazor.Rendering.Rect>(_ => true).SetResult(new Radzen.Blazor.Rendering.Rect { Width = 200, Height = 200 });
        // The key is prefix, user and layout name; "ann" matches the authorized user below.
        ctx.JSInterop.Setup<string?>("localStorage.getItem", $"{LocalStorageDashboardLayoutStore.KeyPrefix}:ann:default").SetResult(storedLayout);
        var auth = ctx.AddAuthorization();
        auth.SetAuthorized("ann");
        // Empty entries are dropped, so "" gives no roles at all.
        auth.SetRoles(roles.Split(',', StringSplitOptions.RemoveEmptyEntries));
        ctx.Services.GetRequiredService<ModuleRegistry>().RegisterModule(new SampleModule.SampleModule());
        return ctx;
    }

    /// <summary>
    /// Titles come in document order, which is the dashboard's layout order.
    /// </summary>
    private static string[] Titles(IRenderedComponent<DashboardShell> shell) =>
        shell.FindAll(".widget-title").Select(e => e.TextContent.Trim()).ToArray();

    [Fact]
    public void Shell_shows_the_allowed_widgets_and_saves_the_layout_after_a_removal()
    {
        using var ctx = Context("Editor", gridStack: true);
        // The layout store answers after the first render, as the browser's storage does.
        var stored = ctx.JSInterop.Setup<string?>("localStorage.getItem", $"{LocalStorageDashboardLayoutStore.KeyPrefix}:ann:default");
        var shell = ctx.Render<DashboardShell>();
        // Null means no layout is stored, so the shell builds its default layout.
        stored.SetResult(null);
        shell.WaitForElement(".grid-stack");
        shell.WaitForAssertion(() => ctx.JSInterop.VerifyInvoke("MelnoLiaDashboard.init"));
        // The Editor sees four widgets; the Load widget, which the Admin sees in the next test, is
        // absent.
        shell.WaitForAssertion(() => Assert.Equal(["Orders", "Sales", "Activity", "Broken"], Titles(shell)));

        // "Customise" exposes the remove buttons. The first one belongs to Orders, whose id is
        // then missing from the saved layout.
        shell.FindAll("button").First(b => b.TextContent.Contains("Customise")).Click();
        shell.WaitForElement(".ss-widget-remove-btn").Click();
        shell.WaitForAssertion(() => ctx.JSInterop.VerifyInvoke("MelnoLiaDashboard.removeWidget"));

        // The last setItem call carries the storage key and the layout as JSON.
        var saved = ctx.JSInterop.Invocations["localStorage.setItem"].Last().Arguments;
        Assert.Equal($"{LocalStorageDashboardLayoutStore.KeyPrefix}:ann:default", saved[0]);
        var layout = JsonSerializer.Deserialize<DashboardLayout>((string)saved[1]!)!;
        Assert.Equal(["sample-chart", "sample-activity", "sample-broken"], layout.Widgets.Select(w => w.WidgetId));
    }

    [Fact]
    public void Stored_layout_loses_gone_widgets_and_gains_new_ones_at_the_end()
    {
        // "gone" is a widget no module registers. sample-activity is stored at 6 columns by 3
        // rows.
        var stored = JsonSerializer.Serialize(new DashboardLayout
        {
            Widgets = [new() { WidgetId = "gone", Width = 4, Height = 2 }, new() { WidgetId = "sample-activity", X = 0, Y = 0, Width = 6, Height = 3 }]
        });
        using var ctx = Context("Admin", stored);
        var shell = ctx.Render<DashboardShell>();
        // "gone" is dropped and Activity keeps its stored first place. The other allowed widgets
        // follow in registration order.
        shell.WaitForAssertion(() => Assert.Equal(["Activity", "Orders", "Load", "Sales", "Broken"], Titles(shell)));
        // Without GridStack, the stored size becomes CSS grid spans.
        Assert.Contains("grid-column: span 6; grid-row: span 3;", shell.Markup);
    }

    [Fact]
    public void Widget_parameters_keep_declared_names_only_and_are_coerced_to_their_types()
    {
        using var ctx = Context("Admin");
        // "12.5" is coerced to a double. The array given for the string Label yields "Disk", not
        // the "lower" of the differently cased key. The undeclared "Nope" is dropped, and "Max"
        // fails to parse.
        var widget = new ModuleWidget
        {
            ComponentType = typeof(GaugeWidget),
            Parameters = new() { ["Value"] = "12.5", ["Label"] = new[] { "Disk", "ignored" }, ["label"] = "lower", ["Nope"] = 1, ["Max"] = "not a number" }
        };
        var gauge = ctx.Render(widget.CreateRenderFragment()).FindComponent<GaugeWidget>().Instance;
        Assert.Equal(12.5, gauge.Value);
        Assert.Equal("Disk", gauge.Label);
        // Max stays at 100 because "not a number" cannot be coerced.
        Assert.Equal(100, gauge.Max);

        // An array given for a string[] parameter is passed whole, unlike the array given for
        // Label.
        var tagged = new ModuleWidget { ComponentType = typeof(Tagged), Parameters = new() { ["Tags"] = new[] { "a", "b" } } };
        Assert.Equal(["a", "b"], ctx.Render(tagged.CreateRenderFragment()).FindComponent<Tagged>().Instance.Tags);
    }

    private sealed class Tagged : Microsoft.AspNetCore.Components.ComponentBase
    {
        [Microsoft.AspNetCore.Components.Parameter] public string[]? Tags { get; set; }
    }

    /// <summary>
    /// Normal thresholds (warning 75, danger 50): 80 is success, 60 is warning, 20 is danger.
    /// Inverted usage thresholds (warning 60, danger 85): 20 is success, 90 is danger.
    /// </summary>
    [Theory]
    [InlineData(80, false, "var(--rz-success)")]
    [InlineData(60, false, "var(--rz-warning)")]
    [InlineData(20, false, "var(--rz-danger)")]
    [InlineData(20, true, "var(--rz-success)")]
    [InlineData(90, true, "var(--rz-danger)")]
    public void Gauge_colour_follows_its_thresholds(double value, bool usage, string colour)
    {
        using var ctx = Context("Admin");
        var gauge = ctx.Render<GaugeWidget>(p => p.Add(g => g.Value, value).Add(g => g.InvertThresholds, usage)
            .Add(g => g.WarningThreshold, usage ? 60 : 75).Add(g => g.DangerThreshold, usage ? 85 : 50));
        Assert.Contains("color: " + colour, gauge.Markup);
    }

    [Fact]
    public void Widget_host_refuses_a_widget_the_user_lacks_the_role_for()
    {
        using var ctx = Context("Editor");
        // An Editor lacks the role this widget requires.
        var host = ctx.Render<ModuleWidgetHost>(p => p.Add(h => h.Widget, new SampleModule.SampleModule().Widgets[1]));
        Assert.Contains("You don't have permission to view this widget", host.Markup);
    }

    [Fact]
    public void Widget_host_refresh_keeps_the_widget_open_and_backs_off_a_widget_that_keeps_failing()
    {
        using var ctx = Context("Admin");
        // Widgets[4] is the Broken widget, which always fails to render.
        var widget = new SampleModule.SampleModule().Widgets[4];
        widget.RefreshInterval = 60;
        var log = new StringWriter();
        var console = Console.Out;
        // The host writes its backoff message to the console. Output is captured here and restored
        // in finally, so other tests' output is not caught.
        Console.SetOut(log);
        try
        {
            // The first load and the load for its parameters both fail to render, so the second backs off.
            var host = ctx.Render<ModuleWidgetHost>(p => p.Add(h => h.Widget, widget));
            // After two errors, the 60 s interval backs off to 120 s.
            host.WaitForAssertion(() => Assert.Contains("Widget 'Broken' backoff: 120s (errors: 2)", log.ToString()));
            host.Find(".widget-refresh-btn").Click();
            // After a manual refresh the widget content is still rendered.
            Assert.NotEmpty(host.FindAll(".widget-content"));
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    [Fact]
    public void Widget_host_shows_a_render_error_with_retry()
    {
        using var ctx = Context("Admin");
        var host = ctx.Render<ModuleWidgetHost>(p => p.Add(h => h.Widget, new SampleModule.SampleModule().Widgets[4]));
        // The render error is shown in the widget with a Retry button. Retrying renders again, the
        // widget fails again, and the error is shown again.
        host.WaitForAssertion(() => Assert.Contains("Broken on purpose", host.Find(".widget-error").TextContent));
        host.WaitForAssertion(() => Assert.Contains(host.FindAll("button"), b => b.TextContent.Contains("Retry")));
        host.FindAll("button").Single(b => b.TextContent.Contains("Retry")).Click();
        host.WaitForAssertion(() => Assert.Contains("Broken on purpose", host.Find(".widget-error").TextContent));
    }
}
