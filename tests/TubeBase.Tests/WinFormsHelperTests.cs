/*
 * Tests several WinForms helpers: a GUI timer that stops itself, the flagged enum editor driven
 * through a real PropertyGrid, the exception dialog, the single-instance check against a running
 * process, and generated file names. The sample types give the editor a plain [Flags] enum, a
 * string tied to that enum by nqWrappedEnum, and a flags enum with a combined member. Modal
 * dialogs are answered from timers or a worker thread while their loops run. Processes, folders
 * and settings are cleaned up or restored in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Drawing.Design;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Xunit;

namespace TubeBase.Tests
{
    [Flags]
    public enum SampleSides
    {
        Left = 1,
        Right = 2,
        Top = 4,
        Bottom = 8
    }

    [Flags]
    public enum SampleAccess
    {
        Read = 1,
        Write = 2,
        /// <summary>
        /// A combined member, which the editor is expected to tick only when both Read and Write
        /// are set.
        /// </summary>
        ReadWrite = Read | Write
    }

    public class FlaggedSample
    {
        [Editor(typeof(nqFlaggedEnumEditor), typeof(UITypeEditor))]
        public SampleSides Sides { get; set; }

        [Editor(typeof(nqFlaggedEnumEditor), typeof(UITypeEditor))]
        [nqWrappedEnum(typeof(SampleSides))]
        public string SidesText { get; set; }

        [Editor(typeof(nqFlaggedEnumEditor), typeof(UITypeEditor))]
        public SampleAccess Access { get; set; }
    }

    /// <summary>Windows Forms helpers: GUI timer, flagged enum editor, exception handler, single instance, file names.</summary>
    public class WinFormsHelperTests
    {
        [Fact]
        public void GuiTimerTicksAndStopsItselfAfterTheNextTick()
        {
            using (var timer = new nqGUITimer { Interval = 10 })
            {
                int ticks = 0;
                // ShouldStop is called on the third tick, and the test expects one more tick
                // before the timer disables itself, 4 in all.
                timer.Tick += (s, e) => { if (++ticks == 3) { timer.ShouldStop(); } };
                timer.Start();
                var watch = Stopwatch.StartNew();
                // The timer ticks only through the message loop, so messages are pumped until it
                // disables itself or 5 seconds pass.
                while (((Timer)timer).Enabled && watch.ElapsedMilliseconds < 5000)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(2);
                }
                for (int i = 0; i < 20; i++)   // no tick comes after it stopped
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(5);
                }
                Assert.False(((Timer)timer).Enabled);
                Assert.Equal(4, ticks);
            }
        }

        private static IEnumerable<Control> Descendants(Control aControl)
        {
            // Depth-first, with each control listed before its children.
            return aControl.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }

        /// <summary>
        /// Edits a property through its editor as the grid does: the grid item is the context, the grid's view the editor service,
        /// and the edited value is set on the object. The checks of the drop-down list are changed and it is closed
        /// (Mono's drop-down loop lets no timer tick: a worker asks the grid's thread to look for the open list.)
        /// </summary>
        private static void EditInPropertyGrid(PropertyGrid aGrid, string aProperty, Func<CheckedListBox, string> aChangeChecks, out string aShownChecks)
        {
            // Finds the named property's grid item among the siblings of the selected item.
            GridItem item = aGrid.SelectedGridItem.Parent.GridItems.Cast<GridItem>().Single(g => g.PropertyDescriptor?.Name == aProperty);
            var editor = (UITypeEditor)item.PropertyDescriptor.GetEditor(typeof(UITypeEditor));
            // The grid's view implements the editor service, and Single requires exactly one such
            // descendant.
            var service = Descendants(aGrid).OfType<IWindowsFormsEditorService>().Single();
            var provider = new ServiceContainer();
            provider.AddService(typeof(IWindowsFormsEditorService), service);
            // The flagged enum editor must offer a drop-down.
            Assert.Equal(UITypeEditorEditStyle.DropDown, editor.GetEditStyle((ITypeDescriptorContext)item));

            string shown = null;
            using (var closed = new System.Threading.ManualResetEventSlim())
            {
                var worker = new System.Threading.Thread(() =>
                {
                    var watch = Stopwatch.StartNew();
                    // Polls every 50 ms, for at most 5 seconds, until the edit is done.
                    while (!closed.Wait(50) && watch.ElapsedMilliseconds < 5000)
                    {
                        // The list is searched on the grid's thread through BeginInvoke, because
                        // controls belong to the thread that made them; EditValue holds that
                        // thread in the drop-down loop, which still runs the posted calls.
                        aGrid.BeginInvoke((Action)(() =>
                        {
                            CheckedListBox list = Application.OpenForms.Cast<Form>().SelectMany(Descendants).OfType<CheckedListBox>().FirstOrDefault();
                            // Several posted calls may be queued, and IsSet lets only the first
                            // one change the checks.
                            if (list != null && !closed.IsSet)
                            {
                                closed.Set();
                                shown = aChangeChecks(list);
                                service.CloseDropDown();
                            }
                        }));
                    }
                }) { IsBackground = true };
                worker.Start();
                // EditValue returns only when the drop-down closes, and its result is then stored
                // on the selected object.
                item.PropertyDescriptor.SetValue(aGrid.SelectedObject, editor.EditValue((ITypeDescriptorContext)item, provider, item.Value));
                // Also set here, so the worker stops even if it never found the list.
                closed.Set();
                worker.Join();
                // Runs any calls the worker posted but that did not run yet.
                Application.DoEvents();
            }
            aShownChecks = shown;
        }

        [Fact]
        public void FlaggedEnumEditorSetsTheCheckedFlagsOfAPropertyGridValue()
        {
            var sample = new FlaggedSample { Sides = SampleSides.Left | SampleSides.Top, SidesText = "Right", Access = SampleAccess.Read };
            using (var form = new Form())
            using (var grid = new PropertyGrid { Dock = DockStyle.Fill })
            {
                form.Controls.Add(grid);
                grid.SelectedObject = sample;
                form.Show();
                Application.DoEvents();

                Func<CheckedListBox, string> change = list =>
                {
                    string before = string.Join(",", list.CheckedItems.Cast<string>());
                    list.SetItemChecked(list.Items.IndexOf("Left"), false);
                    list.SetItemChecked(list.Items.IndexOf("Bottom"), true);
                    return before;
                };
                // Sides starts as Left | Top; the change unticks Left and ticks Bottom, which
                // gives Top | Bottom.
                EditInPropertyGrid(grid, "Sides", change, out string shown);
                Assert.Equal("Left,Top", shown);
                Assert.Equal(SampleSides.Top | SampleSides.Bottom, sample.Sides);

                // a string property naming its [Flags] enum by attribute gets the flags' text
                EditInPropertyGrid(grid, "SidesText", change, out shown);
                Assert.Equal("Right", shown);
                // The string starts as Right, the same change adds Bottom, and the result is
                // written as names joined by a comma and a space.
                Assert.Equal("Right, Bottom", sample.SidesText);

                // a combined member is ticked only when all its flags are set
                EditInPropertyGrid(grid, "Access", list => string.Join(",", list.CheckedItems.Cast<string>()), out shown);
                // Access is Read only, so ReadWrite stays unticked and nothing is changed.
                Assert.Equal("Read", shown);
                Assert.Equal(SampleAccess.Read, sample.Access);
                form.Close();
            }
        }

        [Fact]
        public void ExceptionHandlerShowsThreadSequenceIdAndExceptionData()
        {
            var exception = new InvalidOperationException("camera lost");
            exception.Data["lane"] = 3;
            string text = null, details = null;
            // Before OK is pressed on the shown dialog, the callback copies the texts of the
            // controls named Text and Details.
            LogTests.PressWhenShown("OK", f => { text = f.Controls.Find("Text", true)[0].Text; details = f.Controls.Find("Details", true)[0].Text; });
            nqExceptionHandler.HandleExceptionWithID("Grabber", exception, 7);
            Assert.StartsWith("Grabber with thread sequence ID 7 has thrown an exception!", text);
            Assert.Contains("camera lost", text);
            Assert.Contains("Key: 'lane'", details);
            // Each Exception.Data entry appears in the details with its key and value.
            Assert.Contains("Value: 3", details);
        }

        [Fact]
        public void SingleInstanceCheckEndsTheRunningTubeScanProcessWhenAnsweredYes()
        {
            string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(folder);
            string probe = System.IO.Path.Combine(folder, "tubescan_probe");
            // Copies /bin/sleep under a name that the single-instance check is expected to react
            // to.
            System.IO.File.Copy("/bin/sleep", probe);
            // the check's message box names the running process and the Yes/No captions (Mono's box keeps its text in msgbox_text); Yes is pressed
            int shown = 0;
            string text = null;
            string[] buttons = null;
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                Form box = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == "MessageBoxForm");
                // DialogResult None means the box is open and unanswered, so each box is handled
                // only once.
                if (box != null && box.DialogResult == DialogResult.None)
                {
                    shown++;
                    // The box text is read by reflection from a private field of the message box
                    // form.
                    text = (string)box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(box);
                    buttons = box.Controls.OfType<Button>().Select(b => b.Text.Replace("&", "")).ToArray();
                    box.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == "Yes").PerformClick();
                }
            };
            using (Process other = Process.Start(probe, "600"))
            {
                try
                {
                    // A new process may first show another name, so the loop waits until it runs
                    // under the copied file's name.
                    while (Process.GetProcessById(other.Id).ProcessName != "tubescan_probe")   // started, not yet under its own name
                    {
                        System.Threading.Thread.Sleep(10);
                    }
                    timer.Start();
                    nqSingleInstance.EnsureSingleInstance();
                    // Exactly one box was shown, naming the probe and offering Yes and No; Yes
                    // ended the process, so looking it up by id throws.
                    Assert.Equal(1, shown);
                    Assert.Contains("tubescan_probe", text);
                    Assert.EndsWith("and must be terminated before continue.\r\n\r\n  - Yes : try to terminate these applications before continue\r\n  - No : quit this program", text);
                    Assert.Equal(new[] { "Yes", "No" }, buttons);
                    Assert.Throws<ArgumentException>(() => Process.GetProcessById(other.Id));

                    // with no such process running it shows nothing
                    nqSingleInstance.EnsureSingleInstance();
                    // No such process runs any more, so no box is shown and the count stays 1.
                    Assert.Equal(1, shown);
                }
                finally
                {
                    timer.Dispose();
                    // Kills the probe if the check left it running, so the 600-second sleep does
                    // not outlive the test.
                    if (!other.HasExited)
                    {
                        other.Kill();
                    }
                    System.IO.Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public void FileNamesAreBuiltFromTheSettingsAndTheTime()
        {
            // Each name carries groups of 8 and 6 digits and 3 digits after @, taken from the
            // current time.
            Assert.Matches(@"^traverseRefImage_\d{8}_\d{6}@\d{3}\.bmp$", nqFile.TraverseCameraReferenceImageFileName);
            Assert.Matches(@"^traverseLiveComputation_\d{8}_\d{6}@\d{3}\.txt$", nqFile.TraverseCameraLiveComputationFileName);

            // the inspection zones file follows the inspection switched on; both inspections are licence-gated and refused without a licence
            nqUserSettings previous = GD.Settings;
            // GD.Settings is replaced and put back in finally, so the inspection flags set here do
            // not reach other tests.
            GD.Settings = CoreTests.NewUserSettings(new nqIlluminationSettings { { "DEFAULT", new nqIlluminationSetting() } });
            try
            {
                GD.Settings.UseCoarseInspection = true;
                GD.Settings.UseFineInspection = true;
                Assert.Null(nqFile.InspectionZonesFileName);
            }
            finally
            {
                GD.Settings = previous;
            }
        }
    }
}
