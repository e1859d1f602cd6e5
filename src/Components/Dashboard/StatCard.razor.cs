/*
 * Renders a bordered stat tile: a header with an optional icon and a label, a large value string,
 * and, when their text is set, a trend line and a detail line. Accent colour flows through one CSS
 * custom property. The style block gives --ss-stat-accent a default of the primary colour, and
 * GetCardStyle overrides it inline when Colour is set, which recolours the left border and the
 * icon together. GetTrendClass and the Trend switch read the same TrendDirection to choose the
 * trend text colour and the arrow icon.
 */
using Microsoft.AspNetCore.Components;

namespace MelnoLia.AMS.Components.Dashboard;

/// <summary>
/// Compact stat display using raw HTML + CSS variables.
/// </summary>
public class StatCard : ComponentBase
{
    /// <summary>
    /// Shown exactly as given, so any number formatting has to happen before it is passed in.
    /// </summary>
    [Parameter] public string Value { get; set; } = "0";
    [Parameter] public string Label { get; set; } = string.Empty;
    [Parameter] public string? Icon { get; set; }
    /// <summary>
    /// Any CSS colour value or variable reference. It is written into a custom-property declaration
    /// rather than a colour property.
    /// </summary>
    [Parameter] public string? Colour { get; set; }
    [Parameter] public TrendDirection Trend { get; set; } = TrendDirection.None;
    [Parameter] public string? TrendText { get; set; }
    [Parameter] public string? Detail { get; set; }
    [Parameter] public string? CssClass { get; set; }

    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // A null or empty CssClass leaves a trailing space, which the browser ignores; "compact"
        // yields "ss-stat-card compact".
        __builder.AddAttribute(1, "class", "ss-stat-card " + CssClass);
        __builder.AddAttribute(2, "style", GetCardStyle());
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "ss-stat-card-header");

        if (!string.IsNullOrEmpty(Icon))
        {
            __builder.OpenComponent<Radzen.Blazor.RadzenIcon>(5);
            __builder.AddComponentParameter(6, "Icon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Icon));
            __builder.AddComponentParameter(7, "class", "ss-stat-card-icon");
            __builder.CloseComponent();
        }

        __builder.OpenElement(8, "span");
        __builder.AddAttribute(9, "class", "ss-stat-card-label");
        __builder.AddContent(10, Label);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\r\n    ");
        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "ss-stat-card-value");
        __builder.AddContent(14, Value);
        __builder.CloseElement();

        // The trend row depends only on TrendText. A Trend other than None with no text shows
        // nothing, while text with Trend None shows without an arrow or a colour modifier.
        if (!string.IsNullOrEmpty(TrendText))
        {
            __builder.OpenElement(15, "div");
            __builder.AddAttribute(16, "class", "ss-stat-card-trend " + GetTrendClass());

            // None has no case here, so it adds no icon. The three arrow cases differ only in the
            // icon name.
            switch (Trend)
            {
                case TrendDirection.Up:
                    __builder.OpenComponent<Radzen.Blazor.RadzenIcon>(17);
                    __builder.AddComponentParameter(18, "Icon", "trending_up");
                    __builder.AddComponentParameter(19, "Style", "font-size: 14px;");
                    __builder.CloseComponent();
                    break;
                case TrendDirection.Down:
                    __builder.OpenComponent<Radzen.Blazor.RadzenIcon>(20);
                    __builder.AddComponentParameter(21, "Icon", "trending_down");
                    __builder.AddComponentParameter(22, "Style", "font-size: 14px;");
                    __builder.CloseComponent();
                    break;
                case TrendDirection.Flat:
                    __builder.OpenComponent<Radzen.Blazor.RadzenIcon>(23);
                    __builder.AddComponentParameter(24, "Icon", "trending_flat");
                    __builder.AddComponentParameter(25, "Style", "font-size: 14px;");
                    __builder.CloseComponent();
                    break;
            }

            __builder.OpenElement(26, "span");
            __builder.AddContent(27, TrendText);
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // Detail renders last, below the trend line when both are set.
        if (!string.IsNullOrEmpty(Detail))
        {
            __builder.OpenElement(28, "div");
            __builder.AddAttribute(29, "class", "ss-stat-card-detail");
            __builder.AddContent(30, Detail);
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.AddMarkupContent(31, "\r\n\r\n\r\n");
        __builder.AddMarkupContent(32, "<style>\r\n    .ss-stat-card {\r\n        --ss-stat-accent: var(--rz-primary);\r\n        background: var(--rz-card-background-color);\r\n        border: 1px solid var(--rz-border-color);\r\n        border-radius: var(--rz-border-radius);\r\n        padding: 1rem;\r\n        border-left: 3px solid var(--ss-stat-accent);\r\n        display: flex;\r\n        flex-direction: column;\r\n        gap: 0.25rem;\r\n    }\r\n\r\n    .ss-stat-card-header {\r\n        display: flex;\r\n        align-items: center;\r\n        gap: 0.5rem;\r\n    }\r\n\r\n    .ss-stat-card-icon {\r\n        color: var(--ss-stat-accent);\r\n        font-size: 20px;\r\n    }\r\n\r\n    .ss-stat-card-label {\r\n        font-size: 0.8rem;\r\n        font-weight: 500;\r\n        color: var(--rz-text-secondary-color);\r\n        text-transform: uppercase;\r\n        letter-spacing: 0.02em;\r\n    }\r\n\r\n    .ss-stat-card-value {\r\n        font-size: 1.75rem;\r\n        font-weight: 700;\r\n        line-height: 1.2;\r\n        color: var(--rz-text-color);\r\n    }\r\n\r\n    .ss-stat-card-trend {\r\n        display: flex;\r\n        align-items: center;\r\n        gap: 0.25rem;\r\n        font-size: 0.8rem;\r\n        font-weight: 500;\r\n    }\r\n\r\n    .ss-stat-card-trend.trend-up {\r\n        color: var(--rz-success);\r\n    }\r\n\r\n    .ss-stat-card-trend.trend-down {\r\n        color: var(--rz-danger);\r\n    }\r\n\r\n    .ss-stat-card-trend.trend-flat {\r\n        color: var(--rz-text-secondary-color);\r\n    }\r\n\r\n    .ss-stat-card-detail {\r\n        font-size: 0.75rem;\r\n        color: var(--rz-text-secondary-color);\r\n        margin-top: 0.25rem;\r\n    }\r\n</style>");
    }

    /// <summary>
    /// Returns a declaration for the custom property. For example, Colour "var(--rz-danger)" gives
    /// "--ss-stat-accent: var(--rz-danger);", which as an inline style outranks the default in the
    /// .ss-stat-card rule. Without Colour the style attribute is empty and the primary colour
    /// stays.
    /// </summary>
    private string GetCardStyle()
    {
        if (!string.IsNullOrEmpty(Colour))
        {
            return "--ss-stat-accent: " + Colour + ";";
        }

        return string.Empty;
    }

    /// <summary>
    /// Maps each direction to the .trend-up, .trend-down or .trend-flat rule in the style block
    /// (success, danger or secondary text colour). None gives an empty class, so the trend text
    /// keeps whatever colour it inherits.
    /// </summary>
    private string GetTrendClass()
    {
        return Trend switch
        {
            TrendDirection.Up => "trend-up",
            TrendDirection.Down => "trend-down",
            TrendDirection.Flat => "trend-flat",
            _ => string.Empty
        };
    }

    /// <summary>Direction indicator for the trend arrow.</summary>
    public enum TrendDirection
    {
        /// <summary>
        /// The default: no arrow and no trend colour.
        /// </summary>
        None,
        Up,
        Down,
        Flat
    }
}
