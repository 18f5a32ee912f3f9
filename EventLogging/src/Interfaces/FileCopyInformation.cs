/*
 * Accumulates the results of one copy operation as it runs and renders them as strings for the
 * completion event. The copy code reports each file through the ICopyFileProcessing methods, which
 * append to the success and failure lists, add to the byte and skip totals and count file
 * extensions. The caller sets Started, FinalState, SecondsRemaining and VerificationProgress
 * itself. EventLogsProvider.FileCopyCompleted then reads the totals and the two JSON-style strings
 * built by EncounterFileExtension and GetFailedFiles.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace EventLogging.Interfaces
{
    public class FileCopyInformation : ICopyFileProcessing
    {
        /// <summary>
        /// Maps an upper-cased extension to the number of successful files that had it.
        /// </summary>
        private Dictionary<string, int> m_EncounterFileExtensions = new Dictionary<string, int>();
        
        public FileCopyInformation(string sourcePath, string destinationPath)
        {
            SucceededFiles = new List<Tuple<String, long>>();
            FailedFiles = new List<Tuple<long, string, string, string>>();
            SourcePath = sourcePath;
            DestinationPath = destinationPath;
        }

        /// <summary>
        /// Returns this same object typed as the reporting interface, so copy code can be handed
        /// only the three reporting methods.
        /// </summary>
        public ICopyFileProcessing CopyFileProcessingInterface { get { return this; } }
        public string DestinationName { get; set; }
        public string DestinationPath { get; private set; }
        /// <summary>
        /// Builds a JSON object from the extension counts with dots removed; for example .JPG twice
        /// and .MOV once give {"JPG":2,"MOV":1}, and with no extensions the result is {}.
        /// </summary>
        public string EncounterFileExtension
        {
            get
            {
                var extensions = new StringBuilder("{");

                var firstTime = true;
                foreach (var keyvalue in m_EncounterFileExtensions)
                {
                    if (firstTime)
                    {
                        firstTime = false;
                    }
                    else
                    {
                        extensions.Append(",");
                    }
                    extensions.Append(string.Format("\"{0}\":{1}", keyvalue.Key.Replace(".", string.Empty), keyvalue.Value));
                }
                extensions.Append("}");
                return extensions.ToString();
            }
        }
        public string GetFailedFiles
        {
            get
            {
                var all = new StringBuilder("[");
                var firstTime = true;
                foreach (var item in FailedFiles)
                {
                    if (firstTime)
                    {
                        firstTime = false;
                    }
                    else
                    {
                        all.Append(",");
                    }
                    // Backslashes and quotes in the error message are escaped to keep the JSON valid.
                    all.Append(string.Format("[{0},\"{1}\",\"{2}\",\"{3}\"]", item.Item1, item.Item2, item.Item3, item.Item4?.Replace("\\", "\\\\").Replace("\"", "\\\"")));
                }
                all.Append("]");
                // With no failures the result is an empty string rather than []; otherwise it
                // looks like [[5,"Source","File","Access denied"]].
                return firstTime ? string.Empty : all.ToString();
            }
        }
        public IList<Tuple<long, string, string, string>> FailedFiles { get; private set; }
        public string FinalState { get; set; }
        public double SecondsRemaining { get; set; }
        public string SourcePath { get; private set; }
        public DateTime Started { get; set; }
        public IList<Tuple<string, long>> SucceededFiles { get; private set; }
        public long TotalAmountOfTransferredBytes { get; private set; }
        public long TotalAmountOfSkippedBytes { get; private set; }
        /// <summary>
        /// Counted from the success list, so every ProcessingSuccess call counts, including files
        /// whose extension is blank.
        /// </summary>
        public int TotalAmountOfTransferredFiles { get { return SucceededFiles.Count; } }
        public int TotalAmountOfSkippedFiles { get; private set; }
        public Decimal VerificationProgress { get; set; }

        public void ProcessingSuccess(string extension, long size)
        {
            SucceededFiles.Add(new Tuple<string, long>(extension, size));
            // A blank extension still adds its bytes and a list entry but is not counted in the
            // extension map.
            AddFileExtension(extension.ToUpperInvariant());
            TotalAmountOfTransferredBytes += size;
        }

        public void ProcessingSkipped(long size)
        {
            TotalAmountOfSkippedFiles++;
            TotalAmountOfSkippedBytes += size;
        }

        public void ProcessingFailure(long errorNumber, bool errorOnSource, bool errorOnFile, string errorMessage)
        {
            FailedFiles.Add(new Tuple<long, string, string, string>(errorNumber, errorOnSource ? "Source" : "Destination", errorOnFile ? "File" : "Folder", errorMessage));
        }

        private void AddFileExtension(string extension)
        {
            // only add extension if it is not empty
            if (!string.IsNullOrWhiteSpace(extension))
            {
                if (m_EncounterFileExtensions.ContainsKey(extension))
                {
                    var number = m_EncounterFileExtensions[extension];
                    m_EncounterFileExtensions[extension] = number + 1;
                }
                else
                {
                    m_EncounterFileExtensions.Add(extension, 1);
                }
            }
        }
    }
}
