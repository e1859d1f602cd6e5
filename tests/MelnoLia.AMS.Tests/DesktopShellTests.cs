/*
 * Tests the desktop components, how the shell chrome mode is chosen, the desktop layout store and
 * the smoke-test boot hook, each in its own bUnit context built by Context(). That context
 * registers the framework services with module auto-registration and hot reload turned off, adds
 * the shell chrome and Radzen, and registers the sample module by hand. JS interop runs loose, so
 * script calls the components make need no setup. Tests steer reads by setting up
 * localStorage.getItem results, and they check behaviour through the invocations that
 * ctx.JSInterop records.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MelnoLia.AMS.Components;
using Microsoft.JSInterop;
using MelnoLia.AMS.Desktop;
using MelnoLia.AMS.Extensions;
using MelnoLia.AMS.Services;
using MelnoLia.AMS.Shell;
using Radzen;
using Xunit;

namespace MelnoLia.AMS.Tests;

/// <summary>Desktop components, shell chrome and the smoke-test hooks.</summary>
public class DesktopShellTests
{
    private static BunitContext Context()
    {
        // DefaultWaitTimeout is static, so setting it here raises the WaitForAssertion limit for
        // every context in the process, not just this one.
        BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        var ctx = new BunitContext();
        ctx.Services.AddMelnoLiaAMS(null, o => { o.AutoRegisterModules = false; o.EnableHotReload = false; });
        ctx.Services.AddShellChrome();
        ctx.Services.AddRadzenComponents();
        // In loose mode a JS call without a matching Setup returns a default value instead of
        // failing. That lets ssDesktop and localStorage calls go through while tests only inspect
        // them.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // AutoRegisterModules is off, so the sample module is registered explicitly; the smoke
        // test expects its /sample routes.
        ctx.Services.GetRequiredService<ModuleRegistry>().RegisterModule(new SampleModule.SampleModule());
        return ctx;
    }

    [Fact]
    public async Task Icon_and_gadget_drags_go_through_the_script_and_report_their_drop_position()
    {
        using var ctx = Context();
        (double, double)? moved = null;
        var icon = ctx.Render<DesktopIcon>(p => p.Add(i => i.Label, "Files").Add(i => i.OnMoved, at => moved = at));
        // The pointer-down hands the drag to the script. VerifyInvoke asserts that
        // ssDesktop.beginDrag was called and returns that call, whose second argument is the .NET
        // reference the script calls back on drop.
        await icon.Find("button").PointerDownAsync(new());
        var drag = ctx.JSInterop.VerifyInvoke("ssDesktop.beginDrag");
        // Plays the script's drop callback on the renderer's dispatcher; the coordinates it passes
        // come back unchanged through OnMoved.
        await icon.InvokeAsync(() => ((DotNetObjectReference<DesktopIcon>)drag.Arguments[1]!).Value.OnDragEnd(40, 50));
        Assert.Equal((40, 50), moved);

        // The layer is given this list itself, so the X, Y and Collapsed updates and the removal
        // below are read straight from it.
        var gadgets = new List<DesktopGadget> { new() { WidgetId = "sample-stat" } };
        var changes = 0;
        // changes ends at 4: two drags, one collapse and one remove, each raising OnChanged once.
        var layer = ctx.Render<DesktopGadgetLayer>(p => p.Add(l => l.Gadgets, gadgets).Add(l => l.OnChanged, () => changes++));
        // The widget content appears after the first render, so the test waits for it before
        // dragging.
        layer.WaitForAssertion(() => Assert.Contains("Orders today", layer.Markup));
        // The layer's reference type is not named here, so reflection reads Value and calls
        // OnDragEnd with boxed doubles, then awaits the returned Task. Last() matters because the
        // icon's earlier beginDrag call is also recorded.
        async Task DragGadget(double x, double y)
        {
            await layer.Find(".ss-gadget-bar").PointerDownAsync(new());
            var handle = ctx.JSInterop.Invocations["ssDesktop.beginDrag"].Last().Arguments[1]!;
            await layer.InvokeAsync(() => (Task)handle.GetType().GetProperty("Value")!.GetValue(handle)!.GetType()
                .GetMethod("OnDragEnd")!.Invoke(handle.GetType().GetProperty("Value")!.GetValue(handle), [x, y])!);
        }
        // A drop at (120, 30) is written into the gadget's own X and Y.
        await DragGadget(120, 30);
        Assert.Equal((120, 30), (gadgets[0].X, gadgets[0].Y));
        // The host hands over fresh gadgets of the same Id; a drag moves the one now shown.
        var fresh = new List<DesktopGadget> { new() { Id = gadgets[0].Id, WidgetId = "sample-stat" } };
        // The assertion below reads fresh[0]; if the drop landed on the first instance, fresh[0]
        // would keep its default position.
        layer.Render(p => p.Add(l => l.Gadgets, fresh));
        await DragGadget(200, 10);
        Assert.Equal((200, 10), (fresh[0].X, fresh[0].Y));
        // Switches back to the original list so that the collapse and remove assertions read
        // gadgets.
        layer.Render(p => p.Add(l => l.Gadgets, gadgets));
        await layer.Find(".ss-gadget-collapse").ClickAsync(new());
        Assert.True(gadgets[0].Collapsed);
        // Remove takes the gadget out of the caller's list, which leaves it empty.
        await layer.Find(".ss-gadget-remove").ClickAsync(new());
        Assert.Empty(gadgets);
        Assert.Equal(4, changes);
    }

    [Fact]
    public void Context_menu_items_fire_and_close_and_the_dock_launches()
    {
        using var ctx = Context();
        var fired = new List<string>();
        // Visible must be true for the items to render at all.
        var menu = ctx.Render<DesktopContextMenu>(p => p.Add(m => m.Visible, true)
            .Add(m => m.OnArrangeIcons, () => fired.Add("arrange")).Add(m => m.OnDismiss, () => fired.Add("dismiss")));
        // One click fires the item's handler and then OnDismiss, in that order.
        menu.FindAll(".ss-ctx-item").First(i => i.TextContent.Contains("Arrange icons")).Click();
        Assert.Equal(["arrange", "dismiss"], fired);

        var dock = ctx.Render<DesktopDock>(p => p.Add(d => d.Items, [new DesktopLaunchable("mail", "Mail", "mail")])
            .Add(d => d.OnLaunch, key => fired.Add(key)));
        // The dock passes "mail" to OnLaunch, which becomes the last entry in fired.
        dock.Find(".ss-dock-item").Click();
        Assert.Equal("mail", fired.Last());
    }

    /// <summary>
    /// Each chrome renders one word, so the host's markup shows which registered type it picked.
    /// </summary>
    private sealed class Classic : ComponentBase { [Parameter] public RenderFragment? Body { get; set; } protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder b) => b.AddContent(0, "classic"); }
    private sealed class Dock : ComponentBase { [Parameter] public RenderFragment? Body { get; set; } protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder b) => b.AddContent(0, "dock"); }

    [Fact]
    public async Task Chrome_follows_the_stored_mode_and_switches_when_it_is_set()
    {
        using var ctx = Context();
        var registry = ctx.Services.GetRequiredService<IShellChromeRegistry>();
        registry.Register(ShellChromeMode.Classic, typeof(Classic));
        registry.Register(ShellChromeMode.Dock, typeof(Dock));
        // The stored preference is "Dock", so the host should settle on the dock chrome.
        ctx.JSInterop.Setup<string?>("localStorage.getItem", LocalStorageShellChromePreference.Key).SetResult("Dock");

        var host = ctx.Render<ShellChromeHost>();
        // The preference is read through JS after the first render, so the markup is awaited, not
        // read at once.
        host.WaitForAssertion(() => Assert.Equal("dock", host.Markup));

        // Changes the stored value so that any later read agrees with the new mode.
        ctx.JSInterop.Setup<string?>("localStorage.getItem", LocalStorageShellChromePreference.Key).SetResult("Classic");
        // SetModeAsync is reached through the concrete type behind the interface. It runs on the
        // dispatcher because the host re-renders in response.
        await host.InvokeAsync(() => ((LocalStorageShellChromePreference)ctx.Services.GetRequiredService<IShellChromePreference>()).SetModeAsync(ShellChromeMode.Classic));
        host.WaitForAssertion(() => Assert.Equal("classic", host.Markup));
        // The mode is stored as its name, "Classic".
        Assert.Equal("Classic", ctx.JSInterop.Invocations["localStorage.setItem"].Last().Arguments[1]);
    }

    /// <summary>
    /// Only Classic and Dock are registered. "Hub" has no registered chrome, "not a mode" does not
    /// parse, and the numeric string "1" is accepted and selects Dock.
    /// </summary>
    [Theory]
    [InlineData("Hub", "classic")]
    [InlineData("not a mode", "classic")]
    [InlineData("1", "dock")]
    public void Unregistered_or_unreadable_modes_fall_back_to_classic(string stored, string shown)
    {
        using var ctx = Context();
        var registry = ctx.Services.GetRequiredService<IShellChromeRegistry>();
        registry.Register(ShellChromeMode.Classic, typeof(Classic));
        registry.Register(ShellChromeMode.Dock, typeof(Dock));
        ctx.JSInterop.Setup<string?>("localStorage.getItem", LocalStorageShellChromePreference.Key).SetResult(stored);
        var host = ctx.Render<ShellChromeHost>();
        host.WaitForAssertion(() => Assert.Equal(shown, host.Markup));
    }

    [Fact]
    public async Task Desktop_layout_store_gives_defaults_for_missing_or_bad_json_and_saves_one_blob()
    {
        using var ctx = Context();
        var store = ctx.Services.GetRequiredService<IDesktopLayoutStore>();
        // A stored value that is not valid JSON loads as an empty default layout and does not
        // throw.
        ctx.JSInterop.Setup<string?>("localStorage.getItem", LocalStorageDesktopLayoutStore.Key).SetResult("{not json");
        Assert.Empty((await store.LoadAsync()).Icons);

        // The whole layout goes to localStorage as one JSON string, keeping the C# property names
        // such as ItemKey.
        await store.SaveAsync(new DesktopLayout { Icons = [new DesktopItem { ItemKey = "files", X = 5 }] });
        Assert.Contains("\"ItemKey\":\"files\"", (string)ctx.JSInterop.Invocations["localStorage.setItem"].Last().Arguments[1]!);
    }

    [Fact]
    public void Smoke_boot_signals_ready_and_hands_over_the_sorted_visible_routes()
    {
        using var ctx = Context();
        // The collection initializer adds a visible /a-first, a Hidden endpoint and one with an
        // empty path; only /a-first may appear in the routes.
        ctx.Services.GetRequiredService<ModuleRegistry>().RegisterModule(new SampleModule.SampleModule
        {
            Name = "Other",
            EndPoints = { new() { Path = "/a-first" }, new() { Path = "/hidden", Type = Models.EndPointType.Hidden }, new() { Path = "" } }
        });
        // Rendering SmokeTestBoot makes both calls: the ready signal and the route hand-over.
        ctx.Render<SmokeTestBoot>();
        ctx.JSInterop.VerifyInvoke("__smokeSetReady");
        // The routes come sorted (/a-first before /api/...) and leave out the hidden and empty
        // paths.
        Assert.Equal(new[] { "/a-first", "/api/sample/ping", "/sample", "/sample/admin", "/sample/dashboard", "/sample/debug", "/sample/desktop", "/sample/menu" },
            (string[])ctx.JSInterop.VerifyInvoke("__smokeSetRoutes").Arguments[0]!);
    }
}
