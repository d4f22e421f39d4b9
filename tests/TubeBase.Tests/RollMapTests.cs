/*
 * Replays a small defect file into lane maps and checks which lanes of which repeat come out
 * marked. Each test writes the same file into its own temp folder and opens a shared read-only
 * reader on it. The file is then parsed through either the offline roll map parser or the reader's
 * extension method. The Lanes helper renders one repeat of a map as a string, one character per
 * lane, and the assertions compare those strings.
 */
using System;
using System.IO;
using TubeBase.Extensions;
using TubeBase.RollMapOffline;
using TubeRecorder.DefectFile;
using TubeSystem.Objects;
using Xunit;

namespace TubeBase.Tests
{
    public class RollMapTests : IDisposable
    {
        /// <summary>
        /// A unique folder per test instance. xUnit creates one instance per test, so Dispose
        /// removes only that test's files.
        /// </summary>
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "RollMapTests_" + Guid.NewGuid().ToString("N"));

        public RollMapTests()
        {
            Directory.CreateDirectory(mFolder);
        }

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        /// <summary>A defect file with a reference entry at repeat 0 and defect entries 2 (repeat 2, lanes 1 and 3) and 3 (repeat 5, lane 2).</summary>
        private nqDefectFile WriteRollFile()
        {
            var file = new nqDefectFile(32, 4, mFolder, "rollmap", 1000, nqReferenceEntryPixelFormat.LANE_COUNTER, 4, 0, 0);
            file.BeginReferenceEntry(0, 0, 0, 0, 0);
            file.BeginDefectEntry(2, 0, 0, 0.9, new[] { 1, 3 }, 0);
            file.BeginDefectEntry(5, 0, 0, 0.9, new[] { 2 }, 0);
            return file;
        }

        private static string Lanes(DefectsData aMap, int aPosition)
        {
            string lanes = "";
            // Lanes count from 0 here, one character each: '.' for no defect, otherwise the
            // defect's entry number. So entry 2, written on lanes 1 and 3, shows as "2.2.".
            for (int lane = 0; lane < aMap.NumberOfLanes; lane++)
            {
                var defect = aMap.GetLaneDefect(aPosition, lane);
                lanes += defect == null ? "." : defect.DefectEntryNumber.ToString();
            }
            return lanes;
        }

        [Fact]
        public void RollMapReplayRebuildsDefectiveLanesPerRepeatInOfflineAndExtensionForm()
        {
            using (var writer = WriteRollFile())
            using (var reader = writer.CreateSharedReadOnlyInstance())
            {
                var offline = new DefectsData(4);
                nqRollMapOffline.ParseRollMap(reader, offline);
                var extension = new DefectsData(4);
                reader.ParseRollMap(extension);

                foreach (var map in new[] { offline, extension })
                {
                    // The highest repeat holding a defect is 5. Repeat 0 holds only the reference
                    // entry and shows no marks.
                    Assert.Equal(5, map.MaximumPosition);
                    Assert.Equal("2.2.", Lanes(map, 2));
                    Assert.Equal(".3..", Lanes(map, 5));
                    Assert.Equal("....", Lanes(map, 0));
                }
                // Both parsers mark the same lanes but set different waste states: the offline one
                // sets metal waste, while the extension leaves no disposition set.
                Assert.Equal(WasteState.MetalWaste, offline.GetLaneDefect(5, 1).State);
                Assert.Equal(WasteState.NoDispositionSet, extension.GetLaneDefect(5, 1).State);
            }
        }

        [Fact]
        public void RollMapReplaySkipsLanesTheWorkflowHasHandled()
        {
            using (var writer = WriteRollFile())
            using (var reader = writer.CreateSharedReadOnlyInstance())
            {
                var workflow = new DefectWorkflowData();
                workflow.Add(2, 2);
                workflow.Add(1, 2);
                var map = new DefectsData(4);

                // Compared with the plain replay, only the lane-3 mark of repeat 2 is gone; repeat
                // 5 is untouched.
                nqRollMapOffline.ParseRollMapAndSkipWorkflowData(reader, map, workflow);

                Assert.Equal("2...", Lanes(map, 2));
                Assert.Equal(".3..", Lanes(map, 5));
            }
        }

        [Fact]
        public void RollMapReplayStopsBeforeAnEntryStillBeingWritten()
        {
            using (var writer = WriteRollFile())
            using (var reader = writer.CreateSharedReadOnlyInstance())
            {
                // Begins a further entry through the writer after the reader was opened; the
                // replay must not pick it up.
                writer.BeginDefectEntry(7, 0, 0, 0.9, new[] { 4 }, 1);
                var map = new DefectsData(4);

                nqRollMapOffline.ParseRollMap(reader, map);

                Assert.Equal(5, map.MaximumPosition);
                // Entry 4, the one just begun, cannot be read, while entry 3 still reads with its
                // repeat 5.
                Assert.False(reader.GotoAndReadEntry(4, true));
                Assert.True(reader.GotoAndReadEntry(3, true));
                Assert.Equal(5UL, reader.CurrentEntry.CurrentRepeatNumber);
            }
        }
    }
}
