/*
 * Reporting calls a copy operation makes per file: succeeded, skipped or failed.
 */
namespace EventLogging.Interfaces
{
    public interface ICopyFileProcessing
    {
        void ProcessingSuccess(string extension, long size);

        void ProcessingSkipped(long size);

        void ProcessingFailure(long errorNumber, bool errorOnSource, bool errorOnFile, string errorMessage);
    }
}
