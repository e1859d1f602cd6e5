/*
 * Renders a dashboard card that lists activity entries as a Radzen timeline, or an icon and
 * message when there are none. The nested ActivityItem class carries the data for each entry, and
 * the parameters set the list, the row cap and the empty-state text and icon. BuildRenderTree
 * builds the markup by hand. For each row it calls FormatTimestamp to turn the entry's time into a
 * relative label. Every render also emits a style block with the layout rules for the widget and
 * for the empty state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Radzen;
using Radzen.Blazor;

namespace MelnoLia.AMS.Components.Dashboard;

/// <summary>
/// Activity dashboard widget for displaying recent activities in a timeline.
/// </summary>
public class ActivityWidget : ComponentBase
{
    /// <summary>
    /// Activity entry for the timeline.
    /// </summary>
    public class ActivityItem
    {
        /// <summary>
        /// Gets or sets the title of the activity.
        /// </summary>
        public string Title { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the description of the activity.
        /// </summary>
        public string? Description { get; set; }

        /// <summary>
        /// Gets or sets the timestamp of the activity.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Gets or sets the badge text for the activity.
        /// </summary>
        public string? Badge { get; set; }

        /// <summary>
        /// Gets or sets the icon name for the activity.
        /// </summary>
        public string? Icon { get; set; }

        /// <summary>
        /// Gets or sets the point style for the timeline marker.
        /// </summary>
        public PointStyle PointStyle { get; set; } = PointStyle.Primary;
    }

    /// <summary>
    /// Gets or sets the list of activity items to display.
    /// </summary>
    [Parameter]
    public IEnumerable<ActivityItem>? Items { get; set; }

    /// <summary>
    /// Gets or sets the maximum number of items to display.
    /// </summary>
    /// <remarks>Default is 10.</remarks>
    [Parameter]
    public int MaxItems { get; set; } = 10;

    /// <summary>
    /// Gets or sets the message to display when there are no items.
    /// </summary>
    /// <remarks>Default is "No recent activity".</remarks>
    [Parameter]
    public string EmptyMessage { get; set; } = "No recent activity";

    /// <summary>
    /// Gets or sets the icon to display when there are no items.
    /// </summary>
    /// <remarks>Default is "history".</remarks>
    [Parameter]
    public string EmptyIcon { get; set; } = "history";

    /// <summary>
    /// Builds an outer div that holds either the timeline or the empty-state block, then emits the
    /// style block. Each sequence number is a fixed literal at its call site so Blazor's diffing
    /// can match frames across renders. Each RenderFragment lambda writes into its own builder, so
    /// a number only needs to be stable within its own fragment.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ss-activity-widget");

        // A null list and an empty list both take the empty-state branch below.
        if (Items != null && Items.Any())
        {
            builder.OpenComponent<RadzenTimeline>(2);
            builder.AddAttribute(3, "Items", (RenderFragment)(timeline =>
            {
                // Take keeps the first MaxItems entries in the order Items supplies them, with no
                // sorting by Timestamp. If MaxItems is 0 or less, the timeline renders with no
                // entries instead of showing the empty state, because the check above only looks
                // at Items.
                foreach (var item in Items.Take(MaxItems))
                {
                    // Each entry's PointStyle colours its marker, and the filled variant is the
                    // same for all entries.
                    timeline.OpenComponent<RadzenTimelineItem>(4);
                    timeline.AddComponentParameter(5, "PointStyle", item.PointStyle);
                    timeline.AddComponentParameter(6, "PointVariant", Variant.Filled);
                    // The entry body is a vertical stack of three parts: a header row, an optional
                    // description and a caption with the relative time.
                    timeline.AddAttribute(7, "ChildContent", (RenderFragment)(entry =>
                    {
                        entry.OpenComponent<RadzenStack>(8);
                        entry.AddComponentParameter(9, "Gap", "0.25rem");
                        entry.AddAttribute(10, "ChildContent", (RenderFragment)(content =>
                        {
                            content.OpenComponent<RadzenStack>(11);
                            content.AddComponentParameter(12, "Orientation", Orientation.Horizontal);
                            content.AddComponentParameter(13, "AlignItems", AlignItems.Center);
                            content.AddComponentParameter(14, "Gap", "0.5rem");
                            // The header row puts the bold title and the optional badge side by
                            // side, vertically centred.
                            content.AddAttribute(15, "ChildContent", (RenderFragment)(header =>
                            {
                                header.OpenComponent<RadzenText>(16);
                                header.AddComponentParameter(17, "TextStyle", TextStyle.Subtitle2);
                                header.AddComponentParameter(18, "Style", "font-weight: 600;");
                                header.AddAttribute(19, "ChildContent", (RenderFragment)(title =>
                                {
                                    title.AddContent(20, item.Title);
                                }));
                                header.CloseComponent();

                                // The badge is left out when Badge is null or empty, so the title
                                // stands alone.
                                if (!string.IsNullOrEmpty(item.Badge))
                                {
                                    header.OpenComponent<RadzenBadge>(21);
                                    header.AddComponentParameter(22, "Text", item.Badge);
                                    header.AddComponentParameter(23, "BadgeStyle", BadgeStyle.Light);
                                    header.CloseComponent();
                                }
                            }));
                            content.CloseComponent();

                            // With no description, the entry has only the header row and the time
                            // caption.
                            if (!string.IsNullOrEmpty(item.Description))
                            {
                                content.OpenComponent<RadzenText>(24);
                                content.AddComponentParameter(25, "TextStyle", TextStyle.Body2);
                                content.AddAttribute(26, "ChildContent", (RenderFragment)(description =>
                                {
                                    description.AddContent(27, item.Description);
                                }));
                                content.CloseComponent();
                            }

                            content.OpenComponent<RadzenText>(28);
                            content.AddComponentParameter(29, "TextStyle", TextStyle.Caption);
                            content.AddComponentParameter(30, "Style", "color: var(--rz-text-secondary-color);");
                            content.AddAttribute(31, "ChildContent", (RenderFragment)(time =>
                            {
                                // The label is computed when the component renders, from the clock
                                // at that moment.
                                time.AddContent(32, FormatTimestamp(item.Timestamp));
                            }));
                            content.CloseComponent();
                        }));
                        entry.CloseComponent();
                    }));
                    timeline.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }
        else
        {
            // Empty-state block: EmptyIcon above EmptyMessage, both in the secondary text colour.
            // The style block centres them in the card.
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "ss-activity-empty");
            builder.OpenComponent<RadzenIcon>(35);
            builder.AddComponentParameter(36, "Icon", EmptyIcon);
            builder.AddComponentParameter(37, "Style", "font-size: 2rem; color: var(--rz-text-secondary-color);");
            builder.CloseComponent();
            // Whitespace between the icon and the text.
            builder.AddMarkupContent(38, "\r\n            ");
            builder.OpenComponent<RadzenText>(39);
            builder.AddComponentParameter(40, "TextStyle", TextStyle.Caption);
            builder.AddComponentParameter(41, "Style", "color: var(--rz-text-secondary-color);");
            builder.AddAttribute(42, "ChildContent", (RenderFragment)(message =>
            {
                message.AddContent(43, EmptyMessage);
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(44, "\r\n\r\n\r\n");
        // The style block gives the widget a scrolling flex column at full height and centres the
        // empty-state content with padding.
        builder.AddMarkupContent(45, "<style>\r\n    .ss-activity-widget {\r\n        display: flex;\r\n        flex-direction: column;\r\n        height: 100%;\r\n        overflow: auto;\r\n    }\r\n\r\n    .ss-activity-empty {\r\n        display: flex;\r\n        flex-direction: column;\r\n        align-items: center;\r\n        justify-content: center;\r\n        height: 100%;\r\n        gap: 0.5rem;\r\n        padding: 2rem;\r\n    }\r\n</style>");
    }

    /// <summary>
    /// Turns an absolute time into a short relative label by testing the elapsed time against
    /// rising thresholds, truncating each count with an int cast. For example, 90 minutes fails the
    /// minute test but passes the hour test and gives "1h ago". Ten days gives "1w ago" because 10
    /// / 7 truncates to 1.
    /// </summary>
    private string FormatTimestamp(DateTime timestamp)
    {
        // The difference is taken against UtcNow, so timestamp is read as a UTC time whatever its
        // Kind.
        var diff = DateTime.UtcNow - timestamp;

        // A timestamp in the future gives a negative difference and also lands here as "Just now".
        if (diff.TotalMinutes < 1)
            return "Just now";
        if (diff.TotalMinutes < 60)
            return $"{(int)diff.TotalMinutes}m ago";
        if (diff.TotalHours < 24)
            return $"{(int)diff.TotalHours}h ago";
        if (diff.TotalDays < 7)
            return $"{(int)diff.TotalDays}d ago";
        // From 7 up to 30 days the label counts whole weeks, so 29 days gives "4w ago".
        if (diff.TotalDays < 30)
            return $"{(int)(diff.TotalDays / 7)}w ago";

        // Anything 30 days or older shows the date itself, with the month name taken from the
        // current culture.
        return timestamp.ToString("MMM dd, yyyy");
    }
}
