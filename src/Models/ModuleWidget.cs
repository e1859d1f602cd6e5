using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace MelnoLia.AMS.Models;

public class ModuleWidget
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Category { get; set; }
    public string? Icon { get; set; }
    public bool Resizable { get; set; } = true;
    public bool Draggable { get; set; } = true;
    public int MinWidth { get; set; } = 200;
    public int MinHeight { get; set; } = 100;
    public int DefaultWidth { get; set; } = 400;
    public int DefaultHeight { get; set; } = 300;
    public bool Enabled { get; set; } = true;

    // Grid placement: size in grid cells.
    public int GridColumnSpan { get; set; } = 4;
    public int GridRowSpan { get; set; } = 2;
    public int GridMinColumnSpan { get; set; } = 2;
    public int GridMinRowSpan { get; set; } = 1;
    public int GridMaxColumnSpan { get; set; } = 12;
    public int GridMaxRowSpan { get; set; } = 6;
    /// <summary>RenderFragment for inline rendering. Use when no component is available.</summary>
    public RenderFragment? Content { get; set; }

    /// <summary>Component to render. Takes precedence over Content.</summary>
    public Type? ComponentType { get; set; }

    /// <summary>Parameters passed to the component when rendering.</summary>
    public Dictionary<string, object>? Parameters { get; set; }

    /// <summary>Refresh interval in seconds. 0 = no auto-refresh.</summary>
    public int RefreshInterval { get; set; }

    /// <summary>Comma-separated roles required to view this widget.</summary>
    public string? RequiredRoles { get; set; }

    /// <summary>Additional CSS classes for the widget card.</summary>
    public string? CssClass { get; set; }

    /// <summary>Extensibility bag for diagnostic metadata (assembly name, full type name, etc.).</summary>
    public Dictionary<string, object>? Metadata { get; set; }

    public RenderFragment CreateRenderFragment()
    {
        // When Content is set, ComponentType and Parameters are ignored.
        if (Content != null)
            return Content;

        if (ComponentType == null)
            return builder => { };

        // The lambda captures this local, so reassigning ComponentType later does not change
        // fragments already returned.
        var componentType = ComponentType;
        // Parameters are filtered and converted once, here, so later changes to Parameters reach
        // only fragments created afterwards.
        var safe = FilterAndCoerce(componentType, Parameters);
        return builder =>
        {
            builder.OpenComponent(0, componentType);
            if (safe is { Count: > 0 })
                builder.AddMultipleAttributes(1, safe);
            builder.CloseComponent();
        };
    }

    // Caches each component Type's declared [Parameter] set for the process lifetime.
    // Reflection is expensive; the same widget renders every refresh.
    private static readonly ConcurrentDictionary<Type, IReadOnlyDictionary<string, PropertyInfo>> _paramCache = new();

    /// <summary>Returns the cached map of a component's declared [Parameter] properties, keyed
    /// by property name, ordinal case-sensitive (Blazor's parameter-binding convention).</summary>
    internal static IReadOnlyDictionary<string, PropertyInfo> GetDeclaredParameters(Type componentType) =>
        _paramCache.GetOrAdd(componentType, static t =>
        {
            var map = new Dictionary<string, PropertyInfo>(StringComparer.Ordinal);
            foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Only public instance properties marked [Parameter] are accepted.
                if (p.GetCustomAttribute<ParameterAttribute>() is not null)
                    map[p.Name] = p;
            }
            return map;
        });

    /// <summary>Filters supplied parameters to the component's declared [Parameter] property set,
    /// then best-effort coerces each surviving value to the property's declared type.</summary>
    internal static Dictionary<string, object>? FilterAndCoerce(Type componentType, Dictionary<string, object>? parameters)
    {
        // An empty dictionary is returned as the same instance, not a copy.
        if (parameters is null || parameters.Count == 0) return parameters;

        var declared = GetDeclaredParameters(componentType);
        var safe = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var kv in parameters)
        {
            // Keys must match the property name exactly, so "title" never binds to Title.
            if (!declared.TryGetValue(kv.Key, out var propInfo)) continue; // drop undeclared
            var targetType = propInfo.PropertyType;
            var value = kv.Value;

            if (value is null)
            {
                // Keep a null only for nullable/reference types.
                if (!targetType.IsValueType || Nullable.GetUnderlyingType(targetType) is not null)
                    safe[kv.Key] = null!;
                continue;
            }

            // A string array is reduced to its first element, or the empty string, unless the
            // parameter takes the array itself.
            if (value is string[] strArr && !targetType.IsInstanceOfType(value)) value = strArr.Length > 0 ? strArr[0] : string.Empty;

            if (targetType.IsInstanceOfType(value))
            {
                safe[kv.Key] = value; // already the right type
            }
            else if (targetType == typeof(string))
            {
                safe[kv.Key] = value.ToString() ?? string.Empty;
            }
            else
            {
                // Convert.ChangeType rejects Nullable<T>, so conversion targets the underlying
                // type; "42" for an int? parameter becomes 42.
                var underlying = Nullable.GetUnderlyingType(targetType) ?? targetType;
                try
                {
                    // Invariant culture makes "1.5" parse as 1.5 whatever the server culture is.
                    safe[kv.Key] = Convert.ChangeType(value, underlying, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                    // No graceful coercion path - drop the parameter rather than risk a runtime
                    // InvalidCastException at render time.
                }
            }
        }
        return safe;
    }
}
