using MelnoLia.ModuleRepository.Models;

namespace MelnoLia.AMS.Models;

/// <summary>
/// Represents the result of a module test execution.
/// </summary>
public class ModuleTestResult
{
    /// <summary>
    /// Name of the test that was executed.
    /// </summary>
    public string TestName { get; set; } = string.Empty;
    
    /// <summary>
    /// Whether the test passed.
    /// </summary>
    public bool Success { get; set; }
    
    /// <summary>
    /// Status of the test execution.
    /// </summary>
    public TestStatus Status { get; set; }
    
    /// <summary>
    /// Exception that occurred during test execution, if any.
    /// </summary>
    public Exception? Exception { get; set; }
    
    /// <summary>
    /// Error message if the test failed.
    /// </summary>
    public string? ErrorMessage { get; set; }
    
    /// <summary>
    /// Time when the test started.
    /// </summary>
    public DateTime StartTime { get; set; }
    
    /// <summary>
    /// Time when the test completed.
    /// </summary>
    public DateTime EndTime { get; set; }
    
    /// <summary>
    /// Duration of the test execution.
    /// </summary>
    public TimeSpan Duration => EndTime - StartTime;
    
    /// <summary>
    /// Performance metrics collected during test execution.
    /// </summary>
    public Dictionary<string, object>? Metrics { get; set; }
    
    /// <summary>
    /// Log messages generated during test execution.
    /// </summary>
    public List<string> Logs { get; set; } = new();
    
    /// <summary>
    /// Assertions made during test execution.
    /// </summary>
    public List<TestAssertion> Assertions { get; set; } = new();
    
    /// <summary>
    /// Category for test grouping (e.g., "Unit", "Integration", "Performance").
    /// </summary>
    public string? Category { get; set; }
    
    /// <summary>
    /// Priority level for test execution order.
    /// </summary>
    public int Priority { get; set; }

    /// <summary>
    /// Reset the test result to initial state for re-running.
    /// </summary>
    public void Reset()
    {
        // Category, Priority and TestName are left untouched so the same result object can be
        // re-run under its original identity.
        Success = false;
        Status = TestStatus.NotRun;
        Exception = null;
        ErrorMessage = null;
        Logs.Clear();
        Assertions.Clear();
        // Metrics is optional and may be null, so it is cleared only when present rather than
        // replaced.
        Metrics?.Clear();
        // Both times return to default so Duration reads zero until the next run sets them again.
        StartTime = default;
        EndTime = default;
    }

    /// <summary>
    /// Add a log message with timestamp.
    /// </summary>
    public void AddLog(string message)
    {
        // Local time, not UTC, is used for log stamps, so these differ from StartTime and EndTime
        // if those are set in UTC.
        Logs.Add($"[{DateTime.Now:HH:mm:ss.fff}] {message}");
    }

    /// <summary>
    /// Add an assertion result.
    /// </summary>
    public void AddAssertion(TestAssertion assertion)
    {
        Assertions.Add(assertion);
    }
}
