/*
 * Renders a card for adding dashboard widgets: a header with an "Add Widgets" title and a close
 * button, then one captioned section per category with a clickable card for each widget, or a
 * check-mark message when there is nothing to list. The component holds no state of its own. It
 * reads WidgetsByCategory on each render and reports back through two callbacks: OnClose from the
 * close button, and OnWidgetSelected, which carries the chosen ModuleWidget, from either a card or
 * its Add button. The parent decides what a selection or a close does, and passing new groups is
 * the only way the shown list changes.
 */
using Microsoft.AspNetCore.Components;
using Radzen;
using Radzen.Blazor;
using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Components.Dashboard;

public class DashboardWidgetPicker : ComponentBase
{
    /// <summary>
    /// Categories in the order the sequence yields them. Each group's Key becomes the section
    /// caption and its items become the cards beneath it. Null and an empty sequence both show the
    /// all-placed message instead.
    /// </summary>
    [Parameter] public IEnumerable<IGrouping<string, ModuleWidget>>? WidgetsByCategory { get; set; }
    /// <summary>
    /// Raised with the widget whose card or Add button was pressed. The component does not remove
    /// or mark that widget, so the parent must pass new groups to change what is listed.
    /// </summary>
    [Parameter] public EventCallback<ModuleWidget> OnWidgetSelected { get; set; }
    /// <summary>
    /// Raised by the header's close button with no argument; hiding the picker is left to the
    /// parent.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }

    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The whole picker is one card, and everything below, including the empty-state message,
        // sits inside its single vertical stack.
        __builder.OpenComponent<RadzenCard>(0);
        __builder.AddComponentParameter(1, "Style", "margin-bottom: 1rem; border: 2px solid var(--rz-primary);");
        __builder.AddAttribute(2, "ChildContent", (RenderFragment)((__builder2) => {
            __builder2.OpenComponent<RadzenStack>(3);
            __builder2.AddComponentParameter(4, "Gap", "1rem");
            __builder2.AddAttribute(5, "ChildContent", (RenderFragment)((__builder3) => {
                // Header row: SpaceBetween places the icon-and-title group at the left edge and
                // the close button at the right.
                __builder3.OpenComponent<RadzenStack>(6);
                __builder3.AddComponentParameter(7, "Orientation", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Radzen.Orientation>(Radzen.Orientation.Horizontal));
                __builder3.AddComponentParameter(8, "AlignItems", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Radzen.AlignItems>(Radzen.AlignItems.Center));
                __builder3.AddComponentParameter(9, "JustifyContent", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Radzen.JustifyContent>(Radzen.JustifyContent.SpaceBetween));
                __builder3.AddAttribute(10, "ChildContent", (RenderFragment)((__builder4) => {
                    __builder4.OpenComponent<RadzenStack>(11);
                    __builder4.AddComponentParameter(12, "Orientation", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Radzen.Orientation>(Radzen.Orientation.Horizontal));
                    __builder4.AddComponentParameter(13, "AlignItems", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Radzen.AlignItems>(Radzen.AlignItems.Center));
                    __builder4.AddComponentParameter(14, "Gap", "0.5rem");
                    __builder4.AddAttribute(15, "ChildContent", (RenderFragment)((__builder5) => {
                        __builder5.OpenComponent<RadzenIcon>(16);
                        __builder5.AddComponentParameter(17, "Icon", "widgets");
                        __builder5.AddComponentParameter(18, "Style", "color: var(--rz-primary);");
                        __builder5.CloseComponent();
                        __builder5.AddMarkupContent(19, "\r\n                ");
                        __builder5.OpenComponent<RadzenText>(20);
                        __builder5.AddComponentParameter(21, "TextStyle", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Radzen.Blazor.TextStyle>(Radzen.Blazor.TextStyle.H6));
                        __builder5.AddComponentParameter(22, "Style", "margin: 0;");
                        __builder5.AddAttribute(23, "ChildContent", (RenderFragment)((__builder6) => {
                            __builder6.AddContent(24, "Add Widgets");
                        }
                        ));
                        __builder5.CloseComponent();
                    }
                    ));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(25, "\r\n            ");
                    __builder4.OpenComponent<RadzenButton>(26);
                    __builder4.AddComponentParameter(27, "Icon", "close");
                    __builder4.AddComponentParameter(28, "ButtonStyle", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Radzen.ButtonStyle>(Radzen.ButtonStyle.Light));
                    __builder4.AddComponentParameter(29, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Radzen.ButtonSize>(Radzen.ButtonSize.Small));
                    // The click's MouseEventArgs are not passed on; OnClose receives no argument.
                    __builder4.AddComponentParameter(30, "Click", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnClose)));
                    __builder4.CloseComponent();
                }
                ));
                __builder3.CloseComponent();
                // Any() stops at the first group, and the foreach below then enumerates the
                // sequence again from the start. A null or groupless input falls through to the
                // else branch.
                if (WidgetsByCategory != null && WidgetsByCategory.Any())
                {
                    // Groups render in sequence order with no sorting here. A group with no items
                    // would still get its caption and an empty container.
                    foreach (var group in WidgetsByCategory)
                    {
                        __builder3.OpenComponent<RadzenText>(31);
                        __builder3.AddComponentParameter(32, "TextStyle", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Radzen.Blazor.TextStyle>(Radzen.Blazor.TextStyle.Overline));
                        __builder3.AddComponentParameter(33, "Style", "color: var(--rz-text-secondary-color); margin-top: 0.5rem;");
                        __builder3.AddAttribute(34, "ChildContent", (RenderFragment)((__builder4) => {
                            // The key is shown as-is, as an overline caption above that category's
                            // cards.
                            __builder4.AddContent(35, group.Key);
                        }
                        ));
                        __builder3.CloseComponent();
                        // A new container starts for each category, so the ss-widget-picker class
                        // arranges the cards of one category at a time.
                        __builder3.OpenElement(36, "div");
                        __builder3.AddAttribute(37, "class", "ss-widget-picker");
                        // Cards carry no @key, so on re-render the diff pairs them by position.
                        // When a widget drops out of the middle of a group, the later cards are
                        // updated in place rather than moved.
                        foreach (var widget in group)
                        {
                            __builder3.OpenElement(38, "div");
                            __builder3.AddAttribute(39, "class", "ss-widget-picker-card");
                            // The whole card is clickable and the Add button inside raises the
                            // same callback; the button's click stops at its own container, so
                            // one press reaches OnWidgetSelected once.
                            __builder3.AddAttribute(40, "onclick", EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnWidgetSelected.InvokeAsync(widget)));
                            __builder3.OpenElement(41, "div");
                            __builder3.AddAttribute(42, "class", "ss-widget-picker-header");
                            // Icon is optional. A null or empty name leaves the header with only
                            // the title.
                            if (!string.IsNullOrEmpty(widget.Icon))
                            {
                                __builder3.OpenComponent<RadzenIcon>(43);
                                __builder3.AddComponentParameter(44, "Icon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(widget.Icon));
                                __builder3.AddComponentParameter(45, "Style", "color: var(--rz-primary);");
                                __builder3.CloseComponent();
                            }
                            __builder3.OpenComponent<RadzenText>(46);
                            __builder3.AddComponentParameter(47, "TextStyle", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Radzen.Blazor.TextStyle>(Radzen.Blazor.TextStyle.Subtitle2));
                            __builder3.AddComponentParameter(48, "Style", "font-weight: 600; margin: 0;");
                            __builder3.AddAttribute(49, "ChildContent", (RenderFragment)((__builder4) => {
                                __builder4.AddContent(50, widget.Title);
                            }
                            ));
                            __builder3.CloseComponent();
                            __builder3.CloseElement();
                            // Description is optional. When it is absent nothing takes its place,
                            // so the Add area follows the header directly.
                            if (!string.IsNullOrEmpty(widget.Description))
                            {
                                __builder3.OpenComponent<RadzenText>(51);
                                __builder3.AddComponentParameter(52, "TextStyle", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Radzen.Blazor.TextStyle>(Radzen.Blazor.TextStyle.Caption));
                                __builder3.AddComponentParameter(53, "Style", "color: var(--rz-text-secondary-color);");
                                __builder3.AddAttribute(54, "ChildContent", (RenderFragment)((__builder4) => {
                                    __builder4.AddContent(55, widget.Description);
                                }
                                ));
                                __builder3.CloseComponent();
                            }
                            // This wrapper exists to stop the click. Without the stopPropagation
                            // on it, one press of Add would run OnWidgetSelected from the button
                            // and again from the card underneath.
                            __builder3.OpenElement(56, "div");
                            __builder3.AddAttribute(57, "style", "margin-top: auto; padding-top: 0.5rem;");
                            global::Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder3, 79, "onclick", true);
                            __builder3.OpenComponent<RadzenButton>(58);
                            __builder3.AddComponentParameter(59, "Text", "Add");
                            __builder3.AddComponentParameter(60, "Icon", "add");
                            __builder3.AddComponentParameter(61, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Radzen.ButtonSize>(Radzen.ButtonSize.ExtraSmall));
                            __builder3.AddComponentParameter(62, "ButtonStyle", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Radzen.ButtonStyle>(Radzen.ButtonStyle.Primary));
                            __builder3.AddComponentParameter(63, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Radzen.Variant>(Radzen.Variant.Outlined));
                            // This is the same lambda as the card's handler, so a press on either
                            // target delivers the identical widget.
                            __builder3.AddComponentParameter(64, "Click", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnWidgetSelected.InvokeAsync(widget))));
                            __builder3.AddComponentParameter(65, "Style", "width: 100%;");
                            __builder3.CloseComponent();
                            __builder3.CloseElement();
                            __builder3.CloseElement();
                        }
                        __builder3.CloseElement();
                    }
                }
                else
                {
                    // Reached on null input or on a sequence with no groups. The success icon and
                    // wording are shown whatever the reason for the list being empty.
                    __builder3.OpenComponent<RadzenStack>(66);
                    __builder3.AddComponentParameter(67, "AlignItems", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Radzen.AlignItems>(Radzen.AlignItems.Center));
                    __builder3.AddComponentParameter(68, "Gap", "0.5rem");
                    __builder3.AddComponentParameter(69, "Style", "padding: 1.5rem;");
                    __builder3.AddAttribute(70, "ChildContent", (RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<RadzenIcon>(71);
                        __builder4.AddComponentParameter(72, "Icon", "check_circle");
                        __builder4.AddComponentParameter(73, "Style", "font-size: 2rem; color: var(--rz-success);");
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(74, "\r\n                ");
                        __builder4.OpenComponent<RadzenText>(75);
                        __builder4.AddComponentParameter(76, "TextStyle", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Radzen.Blazor.TextStyle>(Radzen.Blazor.TextStyle.Body2));
                        __builder4.AddAttribute(77, "ChildContent", (RenderFragment)((__builder5) => {
                            __builder5.AddContent(78, "All available widgets are already on your dashboard.");
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                }
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }
}
