/*
 * Declares the logging calls for a run's start, errors and completion.
 */
namespace ValviFen
{
    internal interface ILogging
    {
        void LogStart();
        void LogError(string description);
        void LogCompleted();
    }
}
