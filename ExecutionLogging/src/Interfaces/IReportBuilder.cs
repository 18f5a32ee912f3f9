namespace ExecutionLogging.Interfaces
{
    internal interface IReportBuilder
    {
        /// <summary>
        /// LogBuilderBase leaves this abstract, so each subclass writes its own report.
        /// </summary>
        string WriteReport(ProcessReport report, string finaldestinationRootFolder, bool writeToDestinationFolder);
    }
}
