/*
 * Shows one value on an arc gauge spanning Min to Max, with an optional caption and a formatted
 * numeric readout underneath. GetFillColour picks the colour from Value and the two thresholds,
 * and it is called for both the arc fill and the readout text, so within one render the two always
 * match.
 */
using Microsoft.AspNetCore.Components;
using Radzen.Blazor;

namespace MelnoLia.AMS.Components.Dashboard;

public class GaugeWidget : ComponentBase
{
    [Parameter] public double Value { get; set; }
    [Parameter] public double Min { get; set; } = 0;
    [Parameter] public double Max { get; set; } = 100;
    [Parameter] public string? Label { get; set; }
    [Parameter] public bool ShowValue { get; set; } = true;
    [Parameter] public string ValueFormat { get; set; } = "F1";
    /// <summary>
    /// CSS height for the gauge. Null falls back to 180px; for example, "240px" produces "width:
    /// 100%; height: 240px;".
    /// </summary>
    [Parameter] public string? Height { get; set; }
    /// <summary>
    /// The thresholds are compared directly with Value, not scaled into the Min to Max range, so
    /// they must be given in the same units as Value.
    /// </summary>
    [Parameter] public double WarningThreshold { get; set; } = 75.0;
    [Parameter] public double DangerThreshold { get; set; } = 50.0;

    /// <summary>
    /// If true, uses usage-style colouring: green at or below the danger threshold, warning up to the warning threshold, red above.
    /// If false (default), uses health-style colouring: green at or above the warning threshold, warning down to the danger threshold, red below.
    /// </summary>
    [Parameter] public bool InvertThresholds { get; set; }

    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "ss-gauge-widget");
        __builder.OpenComponent<RadzenArcGauge>(2);
        __builder.AddComponentParameter(3, "Style", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("width: 100%; height: " + (Height ?? "180px") + ";"));
        __builder.AddAttribute(4, "ChildContent", (RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<RadzenArcGaugeScale>(5);
            __builder2.AddComponentParameter(6, "Min", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double>(Min));
            __builder2.AddComponentParameter(7, "Max", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double>(Max));
            __builder2.AddComponentParameter(8, "Y", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double>(0.8));
            __builder2.AddAttribute(9, "ChildContent", (RenderFragment)((__builder3) =>
            {
                __builder3.OpenComponent<RadzenArcGaugeScaleValue>(10);
                // Value is passed as given. The colour depends only on the thresholds, never on
                // Min or Max.
                __builder3.AddComponentParameter(11, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double>(Value));
                __builder3.AddComponentParameter(12, "Fill", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(GetFillColour()));
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();

        if (!string.IsNullOrEmpty(Label))
        {
            __builder.OpenElement(13, "div");
            __builder.AddAttribute(14, "class", "ss-gauge-label");
            __builder.AddContent(15, Label);
            __builder.CloseElement();
        }

        // With ShowValue false only the text readout is hidden; the arc still shows the value.
        if (ShowValue)
        {
            __builder.OpenElement(16, "div");
            __builder.AddAttribute(17, "class", "ss-gauge-value");
            __builder.AddAttribute(18, "style", "color: " + GetFillColour() + ";");
            // Formatting uses the current culture. With the default "F1", 72.46 shows as "72.5".
            __builder.AddContent(19, Value.ToString(ValueFormat));
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.AddMarkupContent(20, "\r\n\r\n\r\n");
        // This style block is emitted on every render of every gauge instance.
        __builder.AddMarkupContent(21, "<style>\r\n    .ss-gauge-widget {\r\n        display: flex;\r\n        flex-direction: column;\r\n        align-items: center;\r\n    }\r\n\r\n    .ss-gauge-label {\r\n        font-size: 0.8rem;\r\n        font-weight: 500;\r\n        color: var(--rz-text-secondary-color);\r\n        text-transform: uppercase;\r\n        letter-spacing: 0.02em;\r\n        margin-top: -0.5rem;\r\n    }\r\n\r\n    .ss-gauge-value {\r\n        font-size: 1.5rem;\r\n        font-weight: 700;\r\n        margin-top: -0.25rem;\r\n    }\r\n</style>");
    }

    /// <summary>
    /// The first matching check wins. In health mode with the defaults (warning 75, danger 50), 80
    /// and 75 give success, 60 and 50 give warning, and 49 gives danger. In usage mode, 40 and 50
    /// give success, 60 and 75 give warning, and 76 gives danger. If the two thresholds are given
    /// the other way round for the mode, the warning band can never be reached; for example, usage
    /// mode with danger 80 and warning 60 turns 70 green and 85 red.
    /// </summary>
    private string GetFillColour()
    {
        if (InvertThresholds)
        {
            // Usage mode: low value is good
            if (Value <= DangerThreshold) return "var(--rz-success)";
            if (Value <= WarningThreshold) return "var(--rz-warning)";
            return "var(--rz-danger)";
        }
        else
        {
            // Health mode: high value is good
            if (Value >= WarningThreshold) return "var(--rz-success)";
            if (Value >= DangerThreshold) return "var(--rz-warning)";
            return "var(--rz-danger)";
        }
    }
}
