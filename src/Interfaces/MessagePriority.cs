namespace MelnoLia.AMS.Interfaces;

/// <summary>
/// Priority of a message
/// </summary>
public enum MessagePriority
{
    /// <summary>
    /// The numbers rise with urgency, so priorities can be compared and sorted by value.
    /// </summary>
    Low = 0,
    Normal = 1,
    High = 2,
    Critical = 3
}
