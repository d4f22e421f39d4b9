using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DomainObjects.Inspection;
using Native;
using TubeBase.GrayValueProfile;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeSystem;

namespace TubeBase;

/// <summary>
/// Distance monitoring class
/// </summary>
public class nqDistanceMonitoring
{
    /// <summary>
    /// One failed zone measurement. At most one of these is pushed per repeat, and it is the most
    /// relevant one according to GetMoreRelevantDefect.
    /// </summary>
    public struct DefectHistoryElement
    {
        public int Repeat;
        public int ZoneId;
        public double Result;
        public MeasurementFailure ErrorCode;
    }

    /// <summary>
    /// Created lazily on first access, with no locking around the null check.
    /// </summary>
    private static nqDistanceMonitoring instance = null;
    private readonly List<nqDistanceMonitoringZone> zones = new List<nqDistanceMonitoringZone>();
    /// <summary>
    /// Sized once from the configured maximum zone count. DoMeasure indexes it by zone position, so
    /// a job must not have more zones than this.
    /// </summary>
    private readonly nqDistanceMonitoringZone.MeasurementResult[] zoneResults = new nqDistanceMonitoringZone.MeasurementResult[GD.SystemSettings.DistanceMonitoringConfiguration.MaximumNumberOfZonesAllowed];

    private bool running = false;
    private readonly ConcurrentStack<DefectHistoryElement> defectHistory = new ConcurrentStack<DefectHistoryElement>();
    private readonly object csvFileSyncObject = new object();
    private StreamWriter csvFile = null;
    private int skippedCsvEntries = 0;
    private DistanceMonitoringProtocolEntryFrequency previousFreq;

    private int skippedMeasurementCount = 0;
    private int previousAmountOfMeasurementsToSkip = 0;

    private nqDistanceMonitoring()
    {
        // Enabled is only checked once, here. If it was off when the singleton was created, later
        // job loads never reopen the CSV file.
        if (!Enabled)
        {
            return;
        }

        GD.SystemProvider.LoadNewJobFinishedEvent += new LoadNewJobFinishedHandler(SystemProvider_LoadNewJobFinishedEvent);
    }

    /// <summary>
    /// Static Instance Accessor
    /// </summary>

    public static nqDistanceMonitoring Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new nqDistanceMonitoring();
            }
            return instance;
        }
    }

    /// <summary>
    /// List of recent defects, should be used for log statements, iterator is thread-safe, but may return older results than expected
    /// </summary>

    public ConcurrentStack<DefectHistoryElement> DefectHistory
    {
        get
        {
            return defectHistory;
        }
    }

    /// <summary>
    /// Returns true, if distance monitoring is enabled in the machine.xml
    /// </summary>

    public bool Enabled
    {
        get
        {
            return GD.SystemSettings.DistanceMonitoringConfiguration.Enabled;
        }
    }

    /// <summary>
    /// Returns the internal running/measuring state
    /// </summary>

    public bool Running
    {
        get
        {
            return running;
        }
    }

    /// <summary>
    /// Returns true, if the last loaded job has measurement zones (3s or 6s) created
    /// </summary>

    public bool HasZones
    {
        get
        {
            return GD.Settings.mMeasurementSettings.HasZones;
        }
    }

    /// <summary>
    /// Returns true, if there are measurements shown in the visualization
    /// </summary>

    public bool HasVisibleContent
    {
        get
        {
            return GD.SystemSettings.DistanceMonitoringConfiguration.Enabled && running && GD.Settings.mMeasurementSettings.HasZones;
        }
    }

    /// <summary>
    /// Returns true, if distance monitoring writes a CSV file after all settings have been met
    /// </summary>

    public bool DoCreateCsvFile
    {
        get
        {
            return Enabled && HasZones
                && GD.SystemSettings.DistanceMonitoringConfiguration.ProtocolEntryFrequency != DistanceMonitoringProtocolEntryFrequency.Disabled;
        }
    }

    /// <summary>
    /// Re-Creates the zones from the last loaded job
    /// </summary>
    /// <param name="measurementZoneSettings"></param>
    /// <param name="rotate"></param>
    public void CreateZones(nqMeasurementSettings measurementZoneSettings, bool rotate)
    {
        if (!Enabled)
        {
            return;
        }

        List<MeasurementData> zonesFromSettings = measurementZoneSettings.MeasurementZones;

        if (zonesFromSettings == null)
        {
            return; // only protection, should not happen
        }

        if (GD.Memory.mReference == null)
        {
            return;
        }

        // These early returns leave the previously created zones and their ReferenceFailed flags
        // untouched.
        if (GD.Memory.mReference.RowsInUse == 0 || GD.Memory.mReference.ColumnsInUse == 0)
        {
            return; // check for valid reference
        }

        // create zones

        zones.Clear();

        foreach (MeasurementData measurementData in zonesFromSettings)
        {
            zones.Add(new nqDistanceMonitoringZone(measurementData));
        }

        // This cannot return null here, because the Enabled check above already returned.
        List<int> reticlesWithProblem = ProcessReferenceImageProfiles(GD.Memory.mReference, rotate);

        // Mark all affected zones

        zonesFromSettings.ForEach(x => x.ReferenceFailed = false);
        // Only the first settings entry with the failing Id gets flagged. First() throws if no
        // entry has that Id.
        reticlesWithProblem.ForEach(id => zonesFromSettings.Where(x => x.Id == id).First().ReferenceFailed = true);
    }

    public List<int> ProcessReferenceImageProfiles(ExclusiveNativeBuffer referenceImage, bool rotate)
    {
        if (!Enabled)
        {
            return null;
        }

        List<int> reticlesWithProblem = new List<int>();

        foreach (nqDistanceMonitoringZone zone in zones)
        {
            nqDistanceMonitoringZone.MeasurementResult result = zone.ProcessReferenceImageProfile(referenceImage, rotate);

            if (result.Failed)
            {
                reticlesWithProblem.Add(zone.Id);
            }
        }

        return reticlesWithProblem;
    }

    /// <summary>
    /// Each zone does its first run on the previous image and its final run on the current one. All
    /// zones are processed even after a failure, and an empty zone list returns true.
    /// </summary>
    public bool ReMeasure(ExclusiveNativeBuffer liveImagePrev, ExclusiveNativeBuffer liveImage, int registrationXPrev, int registrationX, bool rotate)
    {
        bool failure = false;

        foreach (nqDistanceMonitoringZone zone in zones)
        {
            zone.ReMeasureFirstRun(liveImagePrev, registrationXPrev, rotate);
            nqDistanceMonitoringZone.MeasurementResult result = zone.ReMeasureFinalRun(liveImage, registrationX, rotate);

            if (result.Failed)
            {
                failure = true;
            }
        }

        return !failure;
    }

    /// <summary>
    /// Performs a measurement on an end of a motion band, that is, all zones are measured for a pass.
    /// </summary>
    /// <param name="liveImage"></param>
    /// <param name="repeatCount"></param>
    /// <param name="registrationX"></param>
    /// <param name="rotate"></param>
    /// <returns></returns>
    public nqDistanceMonitoringZone.MeasurementResult[] DoMeasure(ExclusiveNativeBuffer liveImage, int repeatCount, int registrationX, bool rotate)
    {
        if (!running || !Enabled)
        {
            return null; // should never happen actually
        }

        StringBuilder resultEntry = new StringBuilder(repeatCount.ToString());
        bool failure = false;

        // implementing a counter to skip from 0 to N "old" measurements from the running knife edge; this is because there is no real feedback yet accuring if the prior stop process has postet all results...
        int configSkipMeasurements = GD.SystemSettings.DistanceMonitoringConfiguration.SkipMeasurements;

        // A changed SkipMeasurements setting restarts the cycle, so a count left over from the old
        // limit cannot overshoot the new one.
        if (configSkipMeasurements != this.previousAmountOfMeasurementsToSkip)
        {
            // make sure that no history from an older logic remains
            this.skippedMeasurementCount = 0;
        }

        this.previousAmountOfMeasurementsToSkip = configSkipMeasurements;
        bool skipMeasurementsConfigured = configSkipMeasurements > 0;
        bool skipMeasurements = this.skippedMeasurementCount > 0 && skipMeasurementsConfigured;
        bool doFinalMeasurement = false;

        // With SkipMeasurements = 2, calls repeat as: measure normally, return null without
        // measuring, then run only single zones and discard their results. So one call in N+1
        // produces output.
        if (skipMeasurements)
        {
            if (this.skippedMeasurementCount == configSkipMeasurements)
            {
                doFinalMeasurement = true;
                this.skippedMeasurementCount = 0;
            }
            else
            {
                this.skippedMeasurementCount++;
                return null;
            }
        }
        else if (skipMeasurementsConfigured)
        {
            this.skippedMeasurementCount++;
        }

        // The array is cleared so zones skipped in this pass do not return results left over from
        // the previous call.
        Array.Clear(zoneResults, 0, zoneResults.Length);
        DefectHistoryElement defectHistoryElement = new DefectHistoryElement();

        for (int zoneIndex = 0; zoneIndex < zones.Count; zoneIndex++)
        {
            nqDistanceMonitoringZone zone = zones[zoneIndex];

            // In the final pass of a skip cycle, only single zones call DoMeasure, and nothing is
            // recorded from them.
            if (doFinalMeasurement && !zone.IsSingleZone)
            {
                continue; // if in single zone mode, execute the following with normal routine
            }

            nqDistanceMonitoringZone.MeasurementResult result = zone.DoMeasure(liveImage, registrationX, rotate, repeatCount);

            if (doFinalMeasurement)
            {
                continue; // only last measurement is used, skip entirely... :o)
            }

            if (result.Failed)
            {
                DefectHistoryElement defectHistoryElementZone = new DefectHistoryElement()
                {
                    Repeat = repeatCount,
                    ZoneId = zone.Id,
                    ErrorCode = result.MeasurementError,
                    Result = result.DifferenceInMillimeter
                };

                // When several zones fail in the same repeat, only the most relevant failure is
                // kept.
                if (failure)
                {
                    defectHistoryElement = GetMoreRelevantDefect(defectHistoryElement, defectHistoryElementZone);
                }
                else
                {
                    defectHistoryElement = defectHistoryElementZone;
                }

                failure = true;
            }

            zoneResults[zoneIndex] = result;
            resultEntry.AppendFormat(";{0}", result.CsvString);
        }

        if (doFinalMeasurement)
        {
            return null;
        }

        if (failure)
        {
            defectHistory.Push(defectHistoryElement);
        }

        // Entries are written for passing repeats as well. SkipResultEntry decides whether each
        // one reaches the file.
        WriteResultEntry(resultEntry.ToString(), failure);

        // On failure this returns the shared field itself, which the next call clears, so callers
        // must copy it before measuring again.
        if (!failure)
        {
            return null;
        }

        return zoneResults;
    }

    /// <summary>
    /// A higher error code wins. With equal codes the larger Result wins, for example 0.8 beats
    /// 0.5. On a full tie the first one is kept.
    /// </summary>
    private DefectHistoryElement GetMoreRelevantDefect(DefectHistoryElement first, DefectHistoryElement second)
    {
        if (first.ErrorCode != second.ErrorCode)
        {
            if ((int)first.ErrorCode <= (int)second.ErrorCode)
            {
                return second; // higher number means higher priority, since less filtered
            }
            else
            {
                return first; // higher number means higher priority, since less filtered
            }
        }
        else
        {
            // in case of both have the some assessment, the distance matters

            if (second.Result > first.Result) // higher number means higher distance...
            {
                return second;
            }
            else
            {
                return first;
            }
        }
    }

    public void ResetCsvFile()
    {
        if (!Enabled)
        {
            return;
        }

        // The writer is closed before the move because it still holds the file open.
        lock (csvFileSyncObject)
        {
            CloseCsvFile();

            string active = CsvFileName;

            if (File.Exists(active))
            {
                // The archive name starts with a local time stamp down to milliseconds, giving a
                // name like <stamp>_DistanceMonitoringResults.csv in the same job directory.
                File.Move(active, CsvFileNameWithTimestamp);
            }

            CreateCsvFile();
        }
    }

    public void Start()
    {
        if (!Enabled)
        {
            return;
        }

        // Running is set even when the file is already open, so Start after Stop simply resumes
        // writing.
        this.running = true;

        if (this.csvFile != null)
        {
            return;
        }

        lock (csvFileSyncObject)
        {
            CreateCsvFile();
        }
    }

    public void Stop()
    {
        // The CSV file stays open. WriteResultEntry drops every entry until Start is called again.
        this.running = false;
    }

    /// <summary>
    /// The file path depends on CurrentJobDirectory, so the file is reopened to follow the newly
    /// loaded job.
    /// </summary>
    private void SystemProvider_LoadNewJobFinishedEvent(bool doRestartLiveView)
    {
        lock (csvFileSyncObject)
        {
            CloseCsvFile();
            CreateCsvFile();
        }
    }

    private string CsvFileName
    {
        get
        {
            return Path.Combine(GD.Production.CurrentJobDirectory, nqFile.DistanceMonitoringResults);
        }
    }

    private string CsvFileNameWithTimestamp
    {
        get
        {
            return Path.Combine(GD.Production.CurrentJobDirectory, string.Format("{0}_{1}", TimeStamp, nqFile.DistanceMonitoringResults));
        }
    }

    private string TimeStamp
    {
        get
        {
            return DateTime.Now.ToString("yyyyMMdd-HHmmssfff");
        }
    }

    private void CreateCsvFile()
    {
        if (!DoCreateCsvFile)
        {
            return;
        }

        // The file is opened for appending, so earlier results are kept. A header only goes into a
        // new file or one shorter than 10 bytes.
        bool header = true;

        if (File.Exists(CsvFileName))
        {
            FileInfo fileInfo = new FileInfo(CsvFileName);

            if (fileInfo != null)
            {
                header = fileInfo.Length < 10; // 10 bytes... well, two chars + possible linebreak characters are not more... no other reason...
            }
        }

        this.csvFile = new StreamWriter(CsvFileName, true);
        // AutoFlush puts every line on disk as soon as it is written, even if Close is never
        // reached.
        this.csvFile.AutoFlush = true;

        if (header)
        {
            this.csvFile.WriteLine(GetCsvFileHeader());
        }
    }

    private void CloseCsvFile()
    {
        if (this.csvFile != null)
        {
            this.csvFile.Close();
            this.csvFile = null;
        }
    }

    private string GetCsvFileHeader()
    {
        StringBuilder result = new StringBuilder("Repeat");

        // The header always has one column group per allowed zone, whatever number of zones the
        // current job has.
        for (int zoneIndex = 0; zoneIndex < GD.SystemSettings.DistanceMonitoringConfiguration.MaximumNumberOfZonesAllowed; zoneIndex++)
        {
            result.AppendFormat(";ZoneId;ErrorId;Distance [mm]");
        }

        return result.ToString();
    }

    /// <summary>
    /// Returns true when the entry should be dropped. Errors are always written and do not advance
    /// the counter. With OneOutOfThree, non-error entries go: write, skip, skip, write, and so on.
    /// AllErrors writes only errors, Disabled writes nothing, and an unknown value writes
    /// everything.
    /// </summary>
    private bool SkipResultEntry(bool isError)
    {
        DistanceMonitoringProtocolEntryFrequency freq = GD.SystemSettings.DistanceMonitoringConfiguration.ProtocolEntryFrequency;

        if (freq != previousFreq)
        {
            skippedCsvEntries = 0; // reset counter, if config setting has been changed
        }

        previousFreq = freq;
        int skippedLoops = 0;

        switch (freq)
        {
            case DistanceMonitoringProtocolEntryFrequency.AllErrors:
                return !isError;
            case DistanceMonitoringProtocolEntryFrequency.Disabled:
                return true;
            case DistanceMonitoringProtocolEntryFrequency.OneOutOfTwo:
                skippedLoops = 1;
                break;
            case DistanceMonitoringProtocolEntryFrequency.OneOutOfThree:
                skippedLoops = 2;
                break;
            case DistanceMonitoringProtocolEntryFrequency.OneOutOfFour:
                skippedLoops = 3;
                break;
            case DistanceMonitoringProtocolEntryFrequency.OneOutOfFive:
                skippedLoops = 4;
                break;
            case DistanceMonitoringProtocolEntryFrequency.OneOutOfTen:
                skippedLoops = 9;
                break;
            default:
                return false;
        }

        if (isError)
        {
            return false; // always write these entries
        }

        if (skippedCsvEntries == 0)
        {
            skippedCsvEntries++;
            return false; // write first non-error anyway
        }
        else if (skippedCsvEntries++ == skippedLoops)
        {
            skippedCsvEntries = 0;
        }
        return true; // skip these entries
    }

    private void WriteResultEntry(string entry, bool isError)
    {
        lock (csvFileSyncObject)
        {
            // This is checked under the same lock as the file swaps, so an entry cannot land in a
            // file that is being closed or replaced.
            if (!running)
            {
                return;
            }

            if (csvFile == null)
            {
                return; // this condition may happen due to race conditions that should not happen but can :o)
            }

            if (SkipResultEntry(isError))
            {
                return;
            }

            this.csvFile.WriteLine(entry);
        }
    }
}
