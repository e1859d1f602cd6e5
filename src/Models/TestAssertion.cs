namespace MelnoLia.AMS.Models;

/// <summary>
/// Represents an assertion made during test execution.
/// </summary>
public class TestAssertion
{
    /// <summary>
    /// Description of what was being asserted.
    /// </summary>
    public string Description { get; set; } = string.Empty;
    
    /// <summary>
    /// Whether the assertion passed.
    /// </summary>
    public bool Passed { get; set; }
    
    /// <summary>
    /// Expected value.
    /// </summary>
    public object? Expected { get; set; }
    
    /// <summary>
    /// Actual value.
    /// </summary>
    public object? Actual { get; set; }
    
    /// <summary>
    /// Additional details about the assertion.
    /// </summary>
    public string? Details { get; set; }
}
