/*
 * Checks the analytics events that EventLogsProvider writes, by reading them back as JSON lines
 * from the events file that ProjectTest sets up. Each test fires events through the singleton
 * provider, parses every line in write order, and asserts on event names and properties. The
 * indexes used, such as events[1] and events[2], depend on the order of the calls that produced
 * them. Copy and verification events are built from small info objects whose counters give known
 * property values.
 */
using System;
using System.IO;
using System.Linq;
using EventLogging;
using EventLogging.Interfaces;
using HedgeSettings;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class EventLogsTests : ProjectTest
    {
        /// <summary>
        /// Parses each line of the events file into a JObject, keeping write order; the array is
        /// empty when nothing has been written yet.
        /// </summary>
        private JObject[] Events() => EventLines().Select(JObject.Parse).ToArray();

        /// <summary>
        /// Builds a copy result with one successful .mov file of 100 bytes and one skip call. The
        /// first test expects these as Bytes Copied 100, Files Skipped 1 and a File Extensions map
        /// of {"MOV":1}, so the argument 5 is not the skipped count.
        /// </summary>
        private FileCopyInformation CopyInformation(string state)
        {
            var info = new FileCopyInformation(m_Temp.Path, m_Temp.Path) { FinalState = state, Started = DateTime.Now };
            info.ProcessingSuccess(".mov", 100);
            info.ProcessingSkipped(5);
            return info;
        }

        [Fact]
        public void EachEventIsTrackedWithTheSuperProperties()
        {
            // IncreaseTransfer keeps a counter in the MixPanel setting, so the test reads it first
            // and expects exactly one more afterwards.
            var transfers = SettingProvider.Instance.GetSetting("MixPanel").GetValue<int>("Transfers");
            EventLogsProvider.Instance.IncreaseTransfer();
            Assert.Equal(transfers + 1, SettingProvider.Instance.GetSetting("MixPanel").GetValue<int>("Transfers"));

            EventLogsProvider.Instance.ApplicationOpen();
            EventLogsProvider.Instance.FileCopyCompleted(CopyInformation("SUCCEEDED"));
            var verification = new VerificationAndRepairInformation { FinalState = "COMPLETED_WITH_WARNINGS", Started = DateTime.Now };
            verification.AddVerificationSucces();
            verification.AddVerificationFailure(Tuple.Create("mov", 2048L));
            verification.AddRepairedFile();
            EventLogsProvider.Instance.VerificationAndRepairCompleted(verification);
            EventLogsProvider.Instance.ExceptionOccured("EachEvent", new InvalidOperationException("each event"));

            // Four events are expected in call order; IncreaseTransfer itself writes no event.
            var events = Events();
            Assert.Equal(new[] { "App Open", "File Copy Operation completed", "Destination Verify and Repair", "Exception Occured" }, events.Select(e => (string)e["event"]));
            // Distinct ID is the stored identifier with its dashes removed and upper-cased; for
            // example, a-b-c becomes ABC.
            var identifier = SettingProvider.Instance.GetSetting("MixPanel").GetValue<string>("Identifier").Replace("-", "").ToUpper();
            foreach (var properties in events.Select(e => e["properties"]))
            {
                Assert.Equal(identifier, (string)properties["Distinct ID"]);
                Assert.Equal("Trial", (string)properties["Plan"]);
                Assert.Equal("Release", (string)properties["Release Type"]);
                Assert.Equal("YOUR_MIXPANEL_RELEASE_TOKEN", (string)properties["token"]);
                Assert.Equal("Release", (string)properties["Build Type"]);
            }

            var copy = events[1]["properties"];
            Assert.Equal("Success", (string)copy["State"]);
            Assert.Equal(100, (long)copy["Bytes Copied"]);
            Assert.Equal(1, (int)copy["Files Skipped"]);
            Assert.Equal("{\"MOV\":1}", (string)copy["File Extensions"]);
            var repair = events[2]["properties"];
            Assert.Equal("Warnings", (string)repair["Final State"]);
            // One verified file plus one failed file give 2; the repaired call adds nothing to
            // this count.
            Assert.Equal(2, (int)repair["1 - Amount of Files"]);
            // The description joins a count, the upper-cased extension and the size: one mov of
            // 2048 bytes gives 1 MOV 2048.
            Assert.Equal("1 MOV 2048", (string)repair["8 - Failed Verification Description"]);
            Assert.Equal("each event", (string)events[3]["properties"]["Error Message"]);
        }

        [Fact]
        public void StatesAreConvertedForTheEvent()
        {
            // Lower-case and upper-case state names both map to display states, and an
            // unrecognised name such as bogus maps to a fallback text.
            foreach (var state in new[] { "indexing", "ADDED_TO_THREADPOOL", "PAUSED", "CANCELING", "FAILED", "bogus" })
                EventLogsProvider.Instance.FileCopyCompleted(CopyInformation(state));

            Assert.Equal(new[] { "Preparing", "Waiting", "Copying", "Canceled", "Failed", "unknow state" }, Events().Select(e => (string)e["properties"]["State"]));
        }

        [Fact]
        public void OnlyAnExactlyRepeatedExceptionIsNotSent()
        {
            // A call is dropped only when both its caller name and its message repeat the previous
            // call. Changing either one sends the event again, so these four calls produce three
            // events.
            EventLogsProvider.Instance.ExceptionOccured("Repeat", new Exception("first"));
            EventLogsProvider.Instance.ExceptionOccured("Repeat", new Exception("first"));
            EventLogsProvider.Instance.ExceptionOccured("Repeat", new Exception("second"));
            EventLogsProvider.Instance.ExceptionOccured("Other", new Exception("second"));

            Assert.Equal(new[] { "first", "second", "second" }, Events().Select(e => (string)e["properties"]["Error Message"]));
        }
    }
}
