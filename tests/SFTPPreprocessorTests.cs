/*
 * Tests SFTPPreprocessor from a fresh temporary working folder, where its backslash paths land as
 * flat file names. Report writes a sample input, Queued finds queued copies by name prefix, and
 * RunExampleAs runs example.exe under a chosen hostname to reach host-dependent branches. Each
 * test checks queued names, copied output and log text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace PririVio.Tests
{
    // On Linux the plug-in's Windows paths are plain file names in the working folder, so each test
    // gets a fresh working folder of its own.
    public class SFTPPreprocessorTests : IDisposable
    {
        /// <summary>
        /// Passed in braces to ProcessFile; queued names start with the queue path, this GUID and
        /// an underscore.
        /// </summary>
        const string Guid = "6F9619FF-8B86-D011-B42D-00C04FC964FF";
        const string Log = @"C:\PririVio\SFTPPreprocessor\PririVio.SFTPPreprocessor.log";
        /// <summary>
        /// xUnit builds a new instance per test, so every test gets its own folder.
        /// </summary>
        readonly string work = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read before the constructor changes directory, so Dispose can restore it.
        /// </summary>
        readonly string previous = Directory.GetCurrentDirectory();

        public SFTPPreprocessorTests()
        {
            Directory.CreateDirectory(work);
            Directory.SetCurrentDirectory(work);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previous);
            // The recursive delete also removes queued files, the log and output folders.
            Directory.Delete(work, true);
        }

        string Report(string folder, string name)
        {
            // For example, Report("A12345", "report.pdf") writes work/A12345/report.pdf containing
            // "report.pdf contents". The folder name is the practice code the tests expect.
            string path = Path.Combine(work, folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, name + " contents");
            return path;
        }

        string[] Queued(string queue)
        {
            // Queued names keep their backslashes as ordinary characters, so a prefix match on
            // queue, Guid and "_" finds them.
            return Directory.GetFiles(work).Select(Path.GetFileName).Where(n => n.StartsWith(queue + Guid + "_")).ToArray();
        }

        void RunExampleAs(string hostName, string input, string output)
        {
            string example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example.exe");
            // unshare --uts gives the child its own hostname. sh sets the hostname, then execs
            // mono with example.exe as $0 and the remaining arguments as $@.
            var start = new ProcessStartInfo("unshare", "--uts sh -c 'hostname " + hostName + " && exec mono \"$0\" \"$@\"' \""
                + example + "\" \"" + input + "\" \"" + output + "\" {" + Guid + "}")
            { WorkingDirectory = work, UseShellExecute = false };
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                // A nonzero exit code from example.exe fails the test.
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void QueuesReportWithPracticeCodeAndCopiesOutput()
        {
            SQLSuiteEventLib.IReportEventPreprocessor host = new SFTPPreprocessor();
            string input = Report("A12345", "report.pdf");
            string output = Path.Combine(work, "out", "report.pdf");

            host.ProcessFile(input, output, "{" + Guid + "}");

            string queue = @"C:\PririVio\SFTPPreprocessor\ENCRYPTION_QUEUE\";
            string queued = Assert.Single(Queued(queue));
            // The 36-character group matches a hyphenated token between the GUID prefix and the
            // practice code.
            Assert.Matches("_[0-9a-f-]{36}_A12345_report.pdf$", queued);
            Assert.Equal("report.pdf contents", File.ReadAllText(Path.Combine(work, queued)));
            Assert.Equal("report.pdf contents", File.ReadAllText(output));
            string log = File.ReadAllText(Log);
            Assert.Contains("Practice Code for this file is: A12345", log);
            Assert.Contains("All Done!", log);

            // The "plain" folder carries no practice code, so this name has no code segment.
            host.ProcessFile(Report("plain", "other.pdf"), Path.Combine(work, "out", "other.pdf"), "{" + Guid + "}");

            // The queue now holds two files, and exactly one must end in _other.pdf with no code.
            Assert.Single(Queued(queue), n => Regex.IsMatch(n, "_[0-9a-f-]{36}_other.pdf$"));
        }

        [Fact]
        public void MissingInputIsLoggedAndThrown()
        {
            string output = Path.Combine(work, "out", "missing.pdf");

            Assert.Throws<FileNotFoundException>(() => new SFTPPreprocessor().ProcessFile(Path.Combine(work, "missing.pdf"), output, "{" + Guid + "}"));

            Assert.Contains("FileNotFoundException", File.ReadAllText(Log));
            // The exception escapes after logging, before any output is written.
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void VesTerminalServerQueuesOnServerShareWithIniPracticeCode()
        {
            // The backslashes make this a single folder name inside work.
            Directory.CreateDirectory(Path.Combine(work, @"O:\EvmeriaShared\Apollosoft\SQLSuite"));
            File.WriteAllText(Path.Combine(work, @"O:\EvmeriaShared\Apollosoft\SQLSuite", "CONFIGC99999.ini"), "");

            RunExampleAs("VTS-TEST01", Report("A12345", "report.pdf"), Path.Combine(work, "out", "report.pdf"));

            // The code C99999 comes from the ini file name, not the A12345 input folder.
            Assert.Matches("_[0-9a-f-]{36}_C99999_report.pdf$", Assert.Single(Queued(@"\\APOLLOSVR\ENCRYPTION_QUEUE\")));
            Assert.True(File.Exists(Path.Combine(work, "out", "report.pdf")));
        }

        [Fact]
        public void EvmeriaServerWithoutPracticeCodeQueuesNothingButCopiesOutput()
        {
            string output = Path.Combine(work, "out", "report.pdf");

            RunExampleAs("HCS-APO001", Report("plain", "report.pdf"), output);

            Assert.Empty(Queued(@"C:\PririVio\SFTPPreprocessor\ENCRYPTION_QUEUE\"));
            // Without a practice code nothing is queued, but the output is still copied.
            Assert.Contains("Unable to continue", File.ReadAllText(Log));
            Assert.Equal("report.pdf contents", File.ReadAllText(output));
        }
    }
}
