using log4net;
using System.Reflection;
using System.Text;
using IBusinessLogic.Types;
using System;
using HedgeSettings;
using Utilities.Formatting;

namespace ExecutionLogging.Interfaces
{
    /// <summary>
    /// Base for report writers. It keeps both labels and builds VersionInfo once, in the
    /// constructor.
    /// </summary>
    internal abstract class LogBuilderBase : IReportBuilder
    {
        protected static readonly ILog m_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected string m_SourceLabel;
        protected string m_DestinationLabel;

        public abstract string WriteReport(ProcessReport report, string finaldestinationRootFolder, bool writeToDestinationFolder);

        public LogBuilderBase(string sourceLabel, string destinationLabel)
        {
            // Both labels end up in every file name, so empty or whitespace ones throw
            // ArgumentException.
            if (String.IsNullOrWhiteSpace(sourceLabel))
            {
                throw new ArgumentException("SourceLabel may not be empty!");
            }

            if (String.IsNullOrWhiteSpace(destinationLabel))
            {
                throw new ArgumentException("DesinationLabel may not be empty!");
            }
            m_SourceLabel = sourceLabel;
            m_DestinationLabel = destinationLabel;

            StringBuilder version = new StringBuilder();
            Version theAppVersion = SettingProvider.Instance.ApplicationVersion;
            version.Append(String.Format("Hedge - v{0}.{1}", theAppVersion.Major, theAppVersion.Minor));
            // A build of 0 is left out: version 1.2.0 revision 529 gives "Hedge - v1.2 (529)".
            if (theAppVersion.Build > 0)
            {
                version.Append(String.Format(".{0}", theAppVersion.Build));
            }

            // RELEASE builds add no suffix. Any other release type appends its enum name.
            if (SettingProvider.Instance.AppReleaseType != HedgeSettings.Interfaces.ReleaseTypeEnum.RELEASE)
            {
                version.Append(String.Format(" {0}", SettingProvider.Instance.AppReleaseType.ToString()));
            }

            // The revision is always appended, even when it is 0.
            version.Append(String.Format(" ({0})", theAppVersion.Revision));
            VersionInfo = version.ToString();
        }

        /// <summary>
        /// Gives "&lt;title&gt;yyyy-MM-dd at H.mm.ss - source - destination&lt;ext&gt;". The title
        /// is joined with no separator, and the hour is not zero-padded.
        /// </summary>
        protected string BuildFileName(string title, string fileExtension)
        {
            StringBuilder file = new StringBuilder(title);
            DateTime now = DateTime.Now;
            file.Append(String.Format("{0}-{1}-{2}", now.Year, FilenameFormatting.EnsureTwoDigits(now.Month), FilenameFormatting.EnsureTwoDigits(now.Day)));
            file.Append(" at ");
            file.Append(String.Format("{0}.{1}.{2}", now.Hour, FilenameFormatting.EnsureTwoDigits(now.Minute), FilenameFormatting.EnsureTwoDigits(now.Second)));
            file.Append(String.Format(" - {0}", m_SourceLabel));
            file.Append(String.Format(" - {0}", m_DestinationLabel));
            file.Append(fileExtension);

            //Remove all invalid characters from the FS
            foreach (var item in LongPath.Path.GetInvalidFileNameChars())
            {
                // Applies to the whole name, labels and extension included. A ':' in a label, for
                // example, disappears.
                file.Replace(item.ToString(), String.Empty);
            }
            return file.ToString();
        }

        /// <summary>
        /// A string containing application name and version e.g.
        /// [Hedge - v1.2.6 BETA (529)] or, for a release build,
        /// [Hedge - v1.2.6 (529)]
        /// </summary>
        public string VersionInfo { get; private set; }
    }
}
