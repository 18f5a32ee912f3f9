using System;
using System.IO;
using System.Linq;

namespace Tests
{
    /// <summary>
    /// What a test of the project's jobs needs: a temp folder, analytics events written to a file there, and the
    /// user's settings and transfer log folder left as they were.
    /// </summary>
    public abstract class ProjectTest : IDisposable
    {
        protected readonly RegistrySnapshot m_Registry = new RegistrySnapshot();
        protected readonly TempFolder m_Temp = new TempFolder();
        protected readonly string m_EventsFile;
        private readonly string[] m_TransferLogs = TransferLogs();

        protected ProjectTest()
        {
            m_EventsFile = Path.Combine(m_Temp.Path, "events.jsonl");
            Environment.SetEnvironmentVariable("MIXPANEL_EVENTS_FILE", m_EventsFile);
        }

        public virtual void Dispose()
        {
            Environment.SetEnvironmentVariable("MIXPANEL_EVENTS_FILE", null);
            foreach (var file in TransferLogs().Except(m_TransferLogs))
                File.Delete(file);
            m_Temp.Dispose();
            m_Registry.Dispose();
        }

        protected string[] EventLines(string name = null) =>
            File.Exists(m_EventsFile) ? File.ReadAllLines(m_EventsFile).Where(l => name == null || l.Contains($"\"event\":\"{name}\"")).ToArray() : new string[0];

        private static string[] TransferLogs() =>
            Directory.Exists(ExecutionLogging.ExecutionLog.TransferLogFolder) ? Directory.GetFiles(ExecutionLogging.ExecutionLog.TransferLogFolder) : new string[0];
    }
}
