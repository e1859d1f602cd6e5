namespace MelnoLia.AMS.Interfaces;

public interface IModuleMessage
{
    /// <summary>
    /// Together with Timestamp, identifies one message independently of its payload type.
    /// </summary>
    Guid MessageId { get; }
    DateTime Timestamp { get; }
    string SourceModule { get; }
    string TargetModule { get; }
    string MessageType { get; }
    MessagePriority Priority { get; }
}

/// <summary>
/// Typed variant carrying a payload; code that only routes messages can use the non-generic base.
/// </summary>
public interface IModuleMessage<T> : IModuleMessage
{
    T Payload { get; }
}
