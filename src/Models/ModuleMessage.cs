using MelnoLia.AMS.Interfaces;

namespace MelnoLia.AMS.Models;

/// <summary>
/// Base class for module messages (non-generic version).
/// </summary>
public class ModuleMessage : IModuleMessage
{
    /// <summary>
    /// Unique identifier for this message instance.
    /// </summary>
    public Guid MessageId { get; } = Guid.NewGuid();
    
    /// <summary>
    /// Timestamp when the message was created.
    /// </summary>
    public DateTime Timestamp { get; } = DateTime.UtcNow;
    
    /// <summary>
    /// Name of the module that sent this message.
    /// </summary>
    public string SourceModule { get; set; } = string.Empty;
    
    /// <summary>
    /// Optional target module name. If null, the message is broadcast.
    /// </summary>
    public string? TargetModule { get; set; }
    
    /// <summary>
    /// String identifier for the type of message.
    /// </summary>
    public string MessageType { get; set; } = string.Empty;
    
    /// <summary>
    /// Priority level for message processing.
    /// </summary>
    public MessagePriority Priority { get; set; } = MessagePriority.Normal;
    
    /// <summary>
    /// Parameterless constructor for derived classes.
    /// </summary>
    public ModuleMessage()
    {
    }
    
    /// <summary>
    /// Constructor for message creation.
    /// </summary>
    public ModuleMessage(string sourceModule, string messageType, string? targetModule = null, 
        MessagePriority priority = MessagePriority.Normal)
    {
        // A null source or type is rejected here, while the parameterless constructor leaves both
        // as empty strings, so only this path guarantees caller-supplied values.
        SourceModule = sourceModule ?? throw new ArgumentNullException(nameof(sourceModule));
        MessageType = messageType ?? throw new ArgumentNullException(nameof(messageType));
        // A null target is stored as given, which makes the message a broadcast rather than an
        // error.
        TargetModule = targetModule;
        Priority = priority;
    }
}

/// <summary>
/// Generic implementation of module message with strongly-typed payload.
/// </summary>
/// <typeparam name="T">Type of the message payload.</typeparam>
public class ModuleMessage<T> : ModuleMessage, IModuleMessage<T>
{
    /// <summary>
    /// The strongly-typed payload data for this message.
    /// </summary>
    public T Payload { get; set; } = default!;
    
    /// <summary>
    /// Parameterless constructor for serialization.
    /// </summary>
    public ModuleMessage()
    {
    }
    
    /// <summary>
    /// Constructor for typed message creation.
    /// </summary>
    public ModuleMessage(string sourceModule, string messageType, T payload, string? targetModule = null, 
        MessagePriority priority = MessagePriority.Normal) 
        : base(sourceModule, messageType, targetModule, priority)
    {
        // The payload is not null-checked, so a null payload is accepted even though the property
        // is declared non-nullable.
        Payload = payload;
    }
}
