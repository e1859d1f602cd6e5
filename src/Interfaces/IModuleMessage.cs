namespace MelnoLia.AMS.Interfaces;

/// <summary>
/// Represents a message that can be sent between modules.
/// Typed variant carrying a payload; code that only routes messages can use the non-generic base.
/// </summary>
/// <typeparam name="T">The type of the message payload.</typeparam>
public interface IModuleMessage<out T> : IModuleMessage
{
    /// <summary>
    /// The strongly-typed payload of the message.
    /// </summary>
    T Payload { get; }
}

/// <summary>
/// Base interface for all module messages.
/// </summary>
public interface IModuleMessage
{
    /// <summary>
    /// Unique identifier for this message instance.
    /// Together with Timestamp, identifies one message independently of its payload type.
    /// </summary>
    Guid MessageId { get; }
    
    /// <summary>
    /// Timestamp when the message was created.
    /// </summary>
    DateTime Timestamp { get; }
    
    /// <summary>
    /// Name of the module that sent this message.
    /// </summary>
    string SourceModule { get; }
    
    /// <summary>
    /// Optional target module name. If null, the message is broadcast to all listeners.
    /// </summary>
    string? TargetModule { get; }
    
    /// <summary>
    /// String identifier for the type of message.
    /// </summary>
    string MessageType { get; }
    
    /// <summary>
    /// Priority level for message processing.
    /// </summary>
    MessagePriority Priority { get; }
}
