/*
 * Defines the states a test can be in.
 */
namespace MelnoLia.AMS.Models
{
    public enum TestStatus
    {
        /// <summary>
        /// Value zero, so default(TestStatus) is NotRun.
        /// </summary>
        NotRun,
        Running,
        Passed,
        Failed,
        Skipped,
        TimedOut,
        Aborted
    }
}
