/*
 * Sets up a throwaway installation folder before any test runs, then checks the logging and dialog
 * helpers against it. A module initializer points nqDirectory at a temp base folder and seeds a
 * log from a "previous run" for the archive test. LogTests writes through nqLog and reads the live
 * log file back. Modal boxes are driven by a WinForms timer that clicks a named button once the
 * dialog appears, so the helper must be armed before the blocking Show call.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The C# module initializer feature recognises this attribute by its full name, so declaring
    /// it here lets Install run where the framework does not supply the type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace TubeBase.Tests
{
    /// <summary>
    /// Puts the product's base directory (log, jobs, debug, ...) into a temp folder for the whole test run,
    /// laid out as an installation has it, with the log of a previous run to be archived.
    /// </summary>
    internal static class TestInstallation
    {
        /// <summary>
        /// The GUID suffix keeps repeated or parallel runs in separate folders.
        /// </summary>
        public static readonly string BaseFolder = Path.Combine(Path.GetTempPath(), "TubeBaseInstall_" + Guid.NewGuid().ToString("N"));

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Install()
        {
            // This is set first so that pathLog, read on the next line, resolves inside
            // BaseFolder.
            nqDirectory.nqBasePath_initial = BaseFolder;
            Directory.CreateDirectory(nqDirectory.pathLog);
            string previousLog = Path.Combine(nqDirectory.pathLog, nqFile.LogFileName);
            File.WriteAllText(previousLog, "previous run");
            // The folder is removed when the domain unloads; an IOException from a file that is
            // still open is swallowed.
            AppDomain.CurrentDomain.DomainUnload += (s, e) => { try { Directory.Delete(BaseFolder, true); } catch (IOException) { } };
        }
    }

    public class LogTests
    {
        internal static string ReadLog()
        {
            // FileShare.ReadWrite lets the file be read while the logger still holds it open for
            // writing; without it, opening the file could fail.
            using (var stream = new FileStream(Path.Combine(nqDirectory.pathLog, nqFile.LogFileName), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>Presses the named button of the next dialog that opens on this thread.</summary>
        internal static void PressWhenShown(string aButton, Action<Form> aInspect = null)
        {
            // A WinForms timer ticks through the thread's message loop, which the modal dialog
            // keeps running, so the tick can find and press the dialog's button while Show is
            // still blocked.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                // Controls.Find searches the form recursively, and LastOrDefault takes the most
                // recently opened form that has the button.
                Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Controls.Find(aButton, true).Length > 0);
                if (form != null)
                {
                    // The timer is stopped before the click so the click fires only once.
                    timer.Stop();
                    timer.Dispose();
                    aInspect?.Invoke(form);
                    ((Button)form.Controls.Find(aButton, true)[0]).PerformClick();
                }
            };
            timer.Start();
        }

        [Fact]
        public void LoggingMessagesReachTheLogFileAsTheTraceSwitchesSay()
        {
            string id = Guid.NewGuid().ToString("N");
            nqLog.LogInfo("info {0}", id);
            nqLog.LogWarning("warning {0}", id);
            nqLog.LogError("error {0}", id);
            nqLog.LogException(new InvalidOperationException("exception " + id));
            // Both traces start switched off, so these two lines must not reach the log.
            nqLog.LogTraceInfo("trace info off {0}", id);
            nqLog.LogTraceDebug("trace debug off {0}", id);

            PressWhenShown("OK");   // switching a trace on warns that it slows the system down
            nqLog.LogTraceInfos = true;
            nqLog.LogTraceInfo("trace info on {0}", id);
            // Switching on infos alone leaves debug traces dropped.
            nqLog.LogTraceDebug("trace debug still off {0}", id);
            nqLog.LogTraceInfos = false;
            // A second helper is armed because switching on debugs shows the warning again.
            PressWhenShown("OK");
            nqLog.LogTraceDebugs = true;
            nqLog.LogTraceDebug("trace debug on {0}", id);
            nqLog.LogTraceDebugs = false;

            string log = ReadLog();
            Assert.Contains("INFO: info " + id, log);
            Assert.Contains("WARNING: warning " + id, log);
            Assert.Contains("ERROR: error " + id, log);
            Assert.Contains("EXCEPTION MESSAGE:" + Environment.NewLine + "exception " + id, log);
            Assert.Contains("TRACE INFO: trace info on " + id, log);
            Assert.Contains("TRACE DEBUG: trace debug on " + id, log);
            // Each dropped message contains "off " followed by the id, so this one check covers
            // all three.
            Assert.DoesNotContain("off " + id, log);
        }

        [Fact]
        public void LogOfThePreviousRunIsArchivedUnderItsCreationTime()
        {
            nqLog.LogInfo("archive check");

            // TubeScan_<creation time yyyyMMdd_HHmmss>.log in the archive folder beside the log
            string archived = Directory.GetFiles(Path.Combine(nqDirectory.pathLog, nqDirectory.LogFileArchive)).Single();
            Assert.Matches(@"^TubeScan_\d{8}_\d{6}\.log$", Path.GetFileName(archived));
            Assert.Equal("previous run", File.ReadAllText(archived));
            // The old text is no longer in the current log, so the previous log was moved and not
            // copied; Single() also requires exactly one archived file.
            Assert.DoesNotContain("previous run", ReadLog());
        }

        [Fact]
        public void MessageAndExceptionBoxesShowTheirTextAndReturnThePressedButton()
        {
            string shownText = null;
            // The callback reads the shown text before the click closes the dialog.
            PressWhenShown("No", f => shownText = f.Controls.Find("Text", true)[0].Text);
            Assert.Equal(DialogResult.No, nqMessageBox.Show("Delete the job?", nqMessageBox.nqMessageBoxButtons.YesNo));
            Assert.Equal("Delete the job?", shownText);

            string details = null;
            PressWhenShown("OK", f => details = f.Controls.Find("Details", true)[0].Text);
            Assert.Equal(DialogResult.OK, nqExceptionBox.Show("Thread failed", "Key: 'lane'  Value: 3", nqExceptionBox.nqMessageBoxButtons.OK));
            Assert.Equal("Key: 'lane'  Value: 3", details);
        }
    }
}
