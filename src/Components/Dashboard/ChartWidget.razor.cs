/*
 * Renders a dashboard card with an optional title over a Radzen chart drawn from Data, or over an
 * icon and message when Data is null or empty. ChartType picks one of four series components:
 * donut, bar, line or area. Each series gets the same Data, CategoryProperty, ValueProperty and
 * SeriesTitle. The category and value property names are passed as strings for the series to
 * resolve on TItem. GetChartStyle sets the body height. Every render also emits a style block with
 * the flex layout.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Radzen;
using Radzen.Blazor;

namespace MelnoLia.AMS.Components.Dashboard;

/// <summary>
/// Chart dashboard widget for displaying data visualizations.
/// </summary>
/// <typeparam name="TItem">The data item type.</typeparam>
public class ChartWidget<TItem> : ComponentBase
{
    /// <summary>
    /// Gets or sets the title shown above the chart.
    /// </summary>
    [Parameter]
    public string? Title { get; set; }

    /// <summary>
    /// Gets or sets the chart type.
    /// </summary>
    [Parameter]
    public ChartWidgetTypes.ChartSeriesType ChartType { get; set; }

    /// <summary>
    /// Gets or sets the chart data.
    /// </summary>
    [Parameter]
    public IEnumerable<TItem>? Data { get; set; }

    /// <summary>
    /// Gets or sets the category property name (for pie/bar charts).
    /// </summary>
    /// <remarks>Default is "Category".</remarks>
    [Parameter]
    public string? CategoryProperty { get; set; } = "Category";

    /// <summary>
    /// Gets or sets the value property name.
    /// </summary>
    /// <remarks>Default is "Value".</remarks>
    [Parameter]
    public string? ValueProperty { get; set; } = "Value";

    /// <summary>
    /// Gets or sets the series title for legend.
    /// </summary>
    [Parameter]
    public string? SeriesTitle { get; set; }

    /// <summary>
    /// Gets or sets the height of the chart.
    /// </summary>
    /// <remarks>Default is "200px".</remarks>
    [Parameter]
    public string? Height { get; set; }

    /// <summary>
    /// Gets or sets the message to display when there is no data.
    /// </summary>
    /// <remarks>Default is "No data available".</remarks>
    [Parameter]
    public string EmptyMessage { get; set; } = "No data available";

    /// <summary>
    /// Builds the outer column: an optional header, then a body div holding the chart or the empty
    /// state, then the style block. Sequence numbers are fixed literals so Blazor's diffing can
    /// match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ss-chart-widget");

        // The header div is omitted when Title is null or empty, and the body then takes the whole
        // card.
        if (!string.IsNullOrEmpty(Title))
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "ss-chart-header");
            builder.OpenComponent<RadzenText>(4);
            builder.AddComponentParameter(5, "TextStyle", TextStyle.Subtitle1);
            builder.AddComponentParameter(6, "Style", "font-weight: 600; margin: 0;");
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(title =>
            {
                title.AddContent(8, Title);
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "ss-chart-body");
        // The body's inline height comes from GetChartStyle. Together with the flex:1 and
        // min-height:0 rules, it lets the chart size inside the card.
        builder.AddAttribute(11, "style", GetChartStyle());

        // A null or empty Data shows the empty-state block inside the body instead of a chart.
        if (Data != null && Data.Any())
        {
            builder.OpenComponent<RadzenChart>(12);
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(chart =>
            {
                // A ChartType value that matches none of the four cases adds nothing, so
                // RadzenChart renders with no series.
                switch (ChartType)
                {
                    // The donut series gets no axes, since it has no category or value scale.
                    case ChartWidgetTypes.ChartSeriesType.Donut:
                        chart.OpenComponent<RadzenDonutSeries<TItem>>(14);
                        chart.AddComponentParameter(15, "Data", Data);
                        chart.AddComponentParameter(16, "CategoryProperty", CategoryProperty);
                        chart.AddComponentParameter(17, "ValueProperty", ValueProperty);
                        chart.AddComponentParameter(18, "Title", SeriesTitle);
                        chart.CloseComponent();
                        break;

                    // Bar, line and area each add a default category axis and a default value axis
                    // after the series.
                    case ChartWidgetTypes.ChartSeriesType.Bar:
                        chart.OpenComponent<RadzenBarSeries<TItem>>(19);
                        chart.AddComponentParameter(20, "Data", Data);
                        chart.AddComponentParameter(21, "CategoryProperty", CategoryProperty);
                        chart.AddComponentParameter(22, "ValueProperty", ValueProperty);
                        chart.AddComponentParameter(23, "Title", SeriesTitle);
                        chart.CloseComponent();
                        chart.AddMarkupContent(24, "\n                        ");
                        chart.OpenComponent<RadzenCategoryAxis>(25);
                        chart.CloseComponent();
                        chart.AddMarkupContent(26, "\n                        ");
                        chart.OpenComponent<RadzenValueAxis>(27);
                        chart.CloseComponent();
                        break;

                    // Line and area set Smooth to true so the line is drawn as a curve between
                    // points.
                    case ChartWidgetTypes.ChartSeriesType.Line:
                        chart.OpenComponent<RadzenLineSeries<TItem>>(28);
                        chart.AddComponentParameter(29, "Data", Data);
                        chart.AddComponentParameter(30, "CategoryProperty", CategoryProperty);
                        chart.AddComponentParameter(31, "ValueProperty", ValueProperty);
                        chart.AddComponentParameter(32, "Title", SeriesTitle);
                        chart.AddComponentParameter(33, "Smooth", true);
                        chart.CloseComponent();
                        chart.AddMarkupContent(34, "\n                        ");
                        chart.OpenComponent<RadzenCategoryAxis>(35);
                        chart.CloseComponent();
                        chart.AddMarkupContent(36, "\n                        ");
                        chart.OpenComponent<RadzenValueAxis>(37);
                        chart.CloseComponent();
                        break;

                    case ChartWidgetTypes.ChartSeriesType.Area:
                        chart.OpenComponent<RadzenAreaSeries<TItem>>(38);
                        chart.AddComponentParameter(39, "Data", Data);
                        chart.AddComponentParameter(40, "CategoryProperty", CategoryProperty);
                        chart.AddComponentParameter(41, "ValueProperty", ValueProperty);
                        chart.AddComponentParameter(42, "Title", SeriesTitle);
                        chart.AddComponentParameter(43, "Smooth", true);
                        chart.CloseComponent();
                        chart.AddMarkupContent(44, "\n                        ");
                        chart.OpenComponent<RadzenCategoryAxis>(45);
                        chart.CloseComponent();
                        chart.AddMarkupContent(46, "\n                        ");
                        chart.OpenComponent<RadzenValueAxis>(47);
                        chart.CloseComponent();
                        break;
                }
            }));
            builder.CloseComponent();
        }
        else
        {
            // Empty state: a fixed chart icon above EmptyMessage, centred by the style block.
            // Unlike the activity widget, the icon here is not a parameter.
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "ss-chart-empty");
            builder.OpenComponent<RadzenIcon>(50);
            builder.AddComponentParameter(51, "Icon", "bar_chart");
            builder.AddComponentParameter(52, "Style", "font-size: 2rem; color: var(--rz-text-secondary-color);");
            builder.CloseComponent();
            builder.AddMarkupContent(53, "\n                ");
            builder.OpenComponent<RadzenText>(54);
            builder.AddComponentParameter(55, "TextStyle", TextStyle.Caption);
            builder.AddComponentParameter(56, "Style", "color: var(--rz-text-secondary-color);");
            builder.AddAttribute(57, "ChildContent", (RenderFragment)(message =>
            {
                message.AddContent(58, EmptyMessage);
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // The first CloseElement ends the body div and the second ends the outer widget div, which
        // balances the two OpenElement calls left open at this point.
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n\n\n");
        // The style block makes the widget a full-height column in which the body fills the space
        // below the header. min-height:0 lets the body shrink instead of overflowing.
        builder.AddMarkupContent(60, "<style>\n    .ss-chart-widget {\n        display: flex;\n        flex-direction: column;\n        height: 100%;\n    }\n\n    .ss-chart-header {\n        margin-bottom: 0.5rem;\n    }\n\n    .ss-chart-body {\n        flex: 1;\n        min-height: 0;\n    }\n\n    .ss-chart-empty {\n        display: flex;\n        flex-direction: column;\n        align-items: center;\n        justify-content: center;\n        height: 100%;\n        gap: 0.5rem;\n    }\n</style>");
    }

    /// <summary>
    /// Returns the inline height rule for the body, inserting Height verbatim when it is set. For
    /// example, "50vh" gives "height: 50vh;". When Height is null or empty, it falls back to
    /// "height: 200px;", which is where the documented default comes from, since the property
    /// itself starts as null.
    /// </summary>
    private string GetChartStyle()
    {
        if (!string.IsNullOrEmpty(Height))
            return $"height: {Height};";
        return "height: 200px;";
    }
}
