/*
 * Runs the console example end to end with the console redirected into a buffer, then checks the
 * copied files, the exit code and the printed output. The constructor swaps Out, Error and In and
 * switches the engine to its live implementation. Dispose restores the saved streams before the
 * base cleanup removes the temp folder.
 */
using System;
using System.IO;
using BusinessLogic.Implementation;
using Xunit;

namespace Tests
{
    public class ExampleTests : ProjectTest
    {
        private readonly TextWriter m_Out = Console.Out;
        private readonly TextWriter m_Error = Console.Error;
        private readonly TextReader m_In = Console.In;
        private readonly StringWriter m_Printed = new StringWriter();

        public ExampleTests()
        {
            Console.SetOut(m_Printed);
            Console.SetError(m_Printed);
            // Supplies a single empty line as standard input, so any console read gets it instead
            // of the real keyboard.
            Console.SetIn(new StringReader(Environment.NewLine));
            SFIEngineProvider.Instance.SetLiveImplementation();
        }

        public override void Dispose()
        {
            Console.SetOut(m_Out);
            Console.SetError(m_Error);
            Console.SetIn(m_In);
            base.Dispose();
        }

        [Fact]
        public void CopiesTheSourceIntoEachDestinationAndPrintsTheOutcome()
        {
            var source = m_Temp.Sub("SRC");
            File.WriteAllText(Path.Combine(source, "a.txt"), "a");

            // Exit code 0 is expected when the source and both destinations exist.
            Assert.Equal(0, Example.Program.Main(new[] { source, m_Temp.Sub("DST1"), m_Temp.Sub("DST2") }));

            // Each destination receives the source folder under its own name, so a.txt lands in
            // DST2\SRC.
            Assert.Equal("a", File.ReadAllText(Path.Combine(m_Temp.Path, "DST2", "SRC", "a.txt")));
            Assert.Contains(Path.Combine(m_Temp.Path, "DST1") + ": SUCCEEDED", m_Printed.ToString());
            Assert.Contains("Text logs: " + ExecutionLogging.ExecutionLog.TransferLogFolder, m_Printed.ToString());
        }

        [Fact]
        public void MissingArgumentsOrFoldersPrintTheUsage()
        {
            // Exit code 1 is expected both for too few arguments and for a destination folder that
            // does not exist.
            Assert.Equal(1, Example.Program.Main(new[] { m_Temp.Path }));
            Assert.Equal(1, Example.Program.Main(new[] { m_Temp.Path, Path.Combine(m_Temp.Path, "missing") }));
            Assert.Contains("Usage: Example.exe SOURCE DESTINATION", m_Printed.ToString());
        }
    }
}
