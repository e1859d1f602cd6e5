using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Interfaces
{
    /// <summary>
    /// Contract for a module's self-tests. SetUpAsync runs once before a test session and
    /// TearDownAsync once after it, so per-session state belongs there and not in each test.
    /// </summary>
    public interface IModuleTest
    {
        /// <summary>
        /// Setup before running tests (once per module per test session)
        /// </summary>
        Task<ModuleTestResult> SetUpAsync();
        
        /// <summary>
        /// Tear down after all tests run (once per module per test session)
        /// </summary>
        Task<ModuleTestResult> TearDownAsync();
        
        /// <summary>
        /// Run all tests for the module
        /// </summary>
        Task<IEnumerable<ModuleTestResult>> RunAllTestsAsync(CancellationToken cancellationToken = default);
        
        /// <summary>
        /// Run a specific test by name
        /// </summary>
        Task<ModuleTestResult> RunTestAsync(string testName, CancellationToken cancellationToken = default);
        
        /// <summary>
        /// Gets whether tests are currently running
        /// </summary>
        bool IsBusy { get; }
        
        /// <summary>
        /// Gets the available test names
        /// </summary>
        IEnumerable<string> AvailableTests { get; }
        
        /// <summary>
        /// Gets or sets whether to show verbose test output
        /// </summary>
        bool VerboseMode { get; set;}
    }
}
