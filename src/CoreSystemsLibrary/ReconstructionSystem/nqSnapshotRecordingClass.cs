/*
 * Saves camera snapshots to image files on a dedicated worker thread, one snapshot at a time. A
 * caller checks CanAcceptSnapshot or IsBusy, then calls AcceptSnaphsot, which copies the snapshot
 * into the shared native buffer, records its line and rapport number, sets busy and signals an
 * AutoResetEvent. The worker is started from the constructor and wakes on that event. It wraps the
 * buffer in a Bitmap, builds a file name from the counter, job name, travelled distance and
 * current time, saves the image and clears busy. Snapshots must be at least the configured number
 * of lines apart, and Dispose stops the worker by setting the cancel flag, signalling and joining.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using AuxiliaryFunctions;
using Native;
using TubeSystem;


namespace TubeBase

{
  public class nqSnapshotRecordingClass : IDisposable
  {
    /// <summary>
    /// Read by the worker loop and set only by ShutdownSnapshotRecordingThread; volatile so the
    /// worker sees the change after waking.
    /// </summary>
    private volatile Boolean cancellThread = false;
    /// <summary>
    /// Set by AcceptSnaphsot and cleared by the worker after each save attempt; it gates acceptance
    /// of the next snapshot.
    /// </summary>
    private volatile Boolean busy = false;

    int internalSnaphotNumber;

    private ExclusiveNativeBuffer externalBufferToUse;
    long minimumDistanceBetweenSnapshots_lines;
    double cameraResolution_mm;
    string snapshotsDestination;

    long currentSnapshotLine = 0;
    int currentRapportNumber = 0;
    /// <summary>
    /// Lowest line number AcceptSnaphsot will take next; it starts at 0, so the first snapshot is
    /// accepted at any non-negative line.
    /// </summary>
    long nextAcceptableLine = 0;
    string jobName;
    bool isMetricSystem;

    private static Dictionary<ImageFileFormat, string> GetFileExtension()
    {
      Dictionary<ImageFileFormat, string> result = new Dictionary<ImageFileFormat, string>();
      result.Add(ImageFileFormat.BMP, ".bmp");
      result.Add(ImageFileFormat.JPEG, ".jpg");
      result.Add(ImageFileFormat.PNG, ".png");
      result.Add(ImageFileFormat.TIFF, ".tif");
      return result;
    }

    /// <summary>
    /// Built once at type initialization; the constructor looks up the extension here, so an
    /// ImageFileFormat outside these four throws KeyNotFoundException.
    /// </summary>
    private static Dictionary<ImageFileFormat, string> fileExtensions = GetFileExtension();

    ImageFileFormat imageFileFormat;
    Bitmap inMemoryBitmap;
    string fileNameCreationMask;
    ImageFormat windowsFileFormat;

    #region --- Disposing implementation ----

    /// <summary>
    /// Public Dispose() function of the standard dispose pattern.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);

      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Makes the shutdown run at most once, whether Dispose or the finalizer comes first.
    /// </summary>
    bool disposed = false;
    /// <summary>
    /// Disposing function of the standard dispose pattern.
    /// </summary>
    /// <param name="disposing"></param>
    protected virtual void Dispose(Boolean disposing)
    {
      if (!disposed)
      {
        // First use of the "disposed" variable to check status of already called "Dispose" method.
        // From this point parent DisposeClass just do not want to run through this part of code.

        // calling thread shutdown (read from buffer and write to file)
        ShutdownSnapshotRecordingThread();

        disposed = true;
      }
    }

    /// <summary>
    /// This is a standard practice as well. It is mandatory for cleaning the memory from unreferenced 
    /// and not disposed objects. More on this: http://msdn.microsoft.com/en-us/library/b1yfkh5e(v=vs.71).aspx
    /// 
    /// Also see http://msdn.microsoft.com/en-us/library/system.gc.suppressfinalize.aspx
    /// </summary>
    ~nqSnapshotRecordingClass()
    {
      Dispose(false);
    }
    #endregion

    #region --- Events and Methods ---
    #region --- Thread Stop event and related methods ---
    /// <summary>
    /// Raise the event "ThreadStop" with parameter, to be catched in the upper layer.
    /// </summary>
    public event nqThreadStop ThreadStop;
    protected virtual void OnRaiseThreadStop(Int32 aThreadId)
    {
      // most recent subscriber
      // protect against empty subscribers
      nqThreadStop handler = ThreadStop;
      if (handler != null)
      {
        handler(aThreadId);
      }
    }
    #endregion


    #endregion

    private object busyLocker = new object();
    /// <summary>
    /// Blocks parameterless construction, so every instance gets a buffer, destination and format
    /// and starts its worker.
    /// </summary>
    private nqSnapshotRecordingClass()
    {
    }

    #region --- Constructing and preparing objects for Snapshot Recording ---
    public nqSnapshotRecordingClass(ExclusiveNativeBuffer aBufferToUse, Boolean aIsMetricSystem, string aJobName, long aMinimumLinesBetweenSnapshots, double aCameraResolution, string aSnapshotsDestination, ImageFileFormat aImagefileFormat)
    {
      this.externalBufferToUse = aBufferToUse;
      this.isMetricSystem = aIsMetricSystem;
      this.jobName = aJobName;
      this.minimumDistanceBetweenSnapshots_lines = aMinimumLinesBetweenSnapshots;
      this.cameraResolution_mm = aCameraResolution;
      this.snapshotsDestination = aSnapshotsDestination;
      this.imageFileFormat = aImagefileFormat;

      if (isMetricSystem)
      {
        // Doubled braces survive this first Format as single-brace placeholders, giving e.g.
        // "Snapshot_{0:0000}_{1}_{2:00000}m_{3:000000}_{4:yyyyMMdd}_{4:HHmmss}.png"; snapshot 7,
        // job "J1", distance 12.34 and rapport 42 then yield
        // "Snapshot_0007_J1_00012m_000042_<date>_<time>.png".
        fileNameCreationMask = String.Format("Snapshot_{{0:0000}}_{{1}}_{{2:00000}}m_{{3:000000}}_{{4:yyyyMMdd}}_{{4:HHmmss}}{0}", fileExtensions[imageFileFormat]);
      }
      else
      {
        fileNameCreationMask = String.Format("Snapshot_{{0:0000}}_{{1}}_{{2:00000}}ft_{{3:000000}}_{{4:yyyyMMdd}}_{{4:HHmmss}}{0}", fileExtensions[imageFileFormat]);
      }


      // Maps the enum to the GDI+ encoder used by Bitmap.Save; these four cases match the four
      // extension keys.
      if (imageFileFormat == ImageFileFormat.BMP)
      {
        windowsFileFormat = ImageFormat.Bmp;
      }
      else if (imageFileFormat == ImageFileFormat.JPEG)
      {
        windowsFileFormat = ImageFormat.Jpeg;
      }
      else if (imageFileFormat == ImageFileFormat.PNG)
      {
        windowsFileFormat = ImageFormat.Png;
      }
      else if (imageFileFormat == ImageFileFormat.TIFF)
      {
        windowsFileFormat = ImageFormat.Tiff;
      }

      // Starts the worker last, after every field it reads has been set.
      RecreateSnapshotRecordingThread();
    }

    public void AcceptSnaphsot(Int64 aCurrentLine, ExclusiveNativeSnapshootBuffer aSnapshot, Int32 aCurrentRapportNumber)
    {
      // These two checks match CanAcceptSnapshot, so callers that test it first avoid these
      // exceptions.
      if (busy)
      {
        throw new InvalidOperationException("Can't accept a new snapshot until storage of current snapshot is completed.");
      }
      if (aCurrentLine < nextAcceptableLine)
      {
        throw new InvalidOperationException(String.Format("Can't accept a new snapshot because of current new line value {0} is under next acceptable line value {1}.", aCurrentLine, nextAcceptableLine));
      }

      busy = true;
      currentSnapshotLine = aCurrentLine;
      currentRapportNumber = aCurrentRapportNumber;
      nextAcceptableLine = aCurrentLine + minimumDistanceBetweenSnapshots_lines;

      // The line, rapport number and buffer contents are all stored before the event is signalled,
      // so the woken worker saves this snapshot's data under this snapshot's values.
      nqUtilities.CopyBufferDataOnly(aSnapshot, externalBufferToUse);
      _queueNotifier.Set();
    }

    public Boolean IsBusy
    {
      get
      {
        return busy;
      }
    }

    public Boolean CanAcceptSnapshot(Int64 aCurrentLine)
    {
      return ((!busy) && (!(aCurrentLine < nextAcceptableLine)));
    }

    private void RecreateSnapshotRecordingThread()
    {
      ShutdownSnapshotRecordingThread();
      StartSnapshotRecordingThread();
    }

    private void ShutdownSnapshotRecordingThread()
    {
      if (snapshotRecordingThread != null)
      {
        nqLog.LogInfo("Try to shutdown Snapshot Recording thread with sequency ID {0}.", snapshotRecordingThread.uniqueSequencyID);

        // The flag must be set before signalling so the worker, once woken, skips saving and
        // leaves its loop; Join then blocks until the thread body returns.
        cancellThread = true;
        _queueNotifier.Set();
        snapshotRecordingThread.Join();
        // Clears any signal the worker did not consume, e.g. when it had already exited on an
        // exception, so no stale signal remains.
        _queueNotifier.Reset();

        nqLog.LogInfo("Snapshot Recording thread with sequency ID {0} is terminated normally.", snapshotRecordingThread.uniqueSequencyID);
        snapshotRecordingThread = null;
      }
    }

    nqThread snapshotRecordingThread;
    private void StartSnapshotRecordingThread()
    {
      // The thread must be null here, so Recreate shuts down any existing thread first; a second
      // start without shutdown throws.
      if (snapshotRecordingThread == null)
      {
        nqLog.LogInfo("Try to create and start Snapshot Recording thread.");

        // The factory receives the body and the stop callback, which raises ThreadStop with the
        // thread id.
        snapshotRecordingThread = nqSnapshotRecordingThreadFactory.Instance.CreateThread(SnapshotRecordingThreadBody, SnapshotRecordingThreadStop);
        nqLog.LogInfo("Snapshot Recording thread with sequency ID {0} is created.", snapshotRecordingThread.uniqueSequencyID);

        snapshotRecordingThread.Start();
      }
      else
      {
        throw new Exception("Snapshot Recording Object is already created!");
      }
    }
    #endregion

    /// <summary>
    /// Auto-reset: each Set releases one WaitOne, so one accepted snapshot wakes the worker for one
    /// save.
    /// </summary>
    AutoResetEvent _queueNotifier = new AutoResetEvent(false);
    // exception-re aktualis
    [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
    [STAThread]
    internal void SnapshotRecordingThreadBody(Int32 aThreadId)
    {
      Int32 threadID = aThreadId;
      try
      {
        nqLog.LogInfo("Snapshot Recording thread with sequency ID {0} started.", threadID);
        // Checks write access once before the loop; a failure throws to the catch blocks below,
        // which report it, and the thread ends without saving anything.
        TestCreateAndDeleteFile(this.snapshotsDestination);

        while (!cancellThread)
        {
          _queueNotifier.WaitOne();

          // Shutdown also signals the event, so the flag is checked again after waking to avoid
          // saving during shutdown.
          if (!cancellThread)
          {
            externalBufferToUse.Lock();
            inMemoryBitmap = new Bitmap(externalBufferToUse.ColumnsInUse, externalBufferToUse.RowsInUse, externalBufferToUse.Stride, PixelFormat.Format32bppArgb, externalBufferToUse.MemoryPtr);

            externalBufferToUse.Unlock();

            Double distanceMetersOrFeet = currentSnapshotLine * cameraResolution_mm / 1000.0;
            if (!isMetricSystem)
            {
              distanceMetersOrFeet = AuxiliaryFunctions.Convert.Length.From_m_To_ft(distanceMetersOrFeet);
            }
            String snapshotFileName = GetSnapshotFileName(internalSnaphotNumber, jobName, distanceMetersOrFeet, currentRapportNumber);

            Boolean notSaved = false;

            try
            {
              // The Bitmap was created over the buffer's MemoryPtr with its stride, 32-bit ARGB
              // layout and used columns and rows.
              inMemoryBitmap.Save(snapshotFileName, windowsFileFormat);
            }
            catch
            {
              notSaved = true;
            }
            finally
            {
              // unlock the buffer for next snapshot processing in any case
              busy = false;
            }

            if (notSaved)
            {
              // The exception leaves the loop into the catch below, so the thread ends and later
              // snapshots are not written.
              throw new InvalidOperationException(String.Format("Can't write snapshot with index '{0}' to destination '{1}'.\r\nNot enough available disc space or no such (network) directory found, or user has no write access to a (network) directory.", internalSnaphotNumber, snapshotsDestination));
            }
            // The counter only advances after a successful save, so file indices are consecutive.
            internalSnaphotNumber++;
          }
        }
      }
      catch (System.Runtime.CompilerServices.RuntimeWrappedException rwe)
      {
        nqLog.LogException(rwe);

        // The name is read here because the posted callback runs on another thread, where
        // CurrentThread would differ.
        string threadName = Thread.CurrentThread.Name;
        // post the handler call to the synchronization context to access resources of other thread
        System.Threading.SynchronizationContext.Current.Post(new SendOrPostCallback((o) =>
        {
            nqExceptionHandler.HandleExceptionWithID(threadName, rwe, threadID);
        }), null);
      }
      catch (Exception ex)
      {
        // System.Exception handler is required for catching thread-related exceptions.
        nqLog.LogException(ex);

        string threadName = Thread.CurrentThread.Name;
        // post the handler call to the synchronization context to access resources of other thread
        System.Threading.SynchronizationContext.Current.Post(new SendOrPostCallback((o) =>
        {
            nqExceptionHandler.HandleExceptionWithID(threadName, ex, threadID);
        }), null);
      }
    }

   
    static byte[] testBytes = new byte[16384];

    /// <summary>
    /// Fills the mask's placeholders in order: number, job name, distance, rapport number and the
    /// current local time for both date and time parts.
    /// </summary>
    private string GetSnapshotFileName(Int32 aSnaphotNumber, string aJobName, Double aRunningDistance, Int32 aRunningRapportNumber)
    {
      return System.IO.Path.Combine(snapshotsDestination, String.Format(fileNameCreationMask, aSnaphotNumber, aJobName, aRunningDistance, aRunningRapportNumber, DateTime.Now));
    }

    private String GetTemporaryFileName(String aDirectory)
    {
      // A GUID name keeps the probe file from colliding with snapshot files or other probes.
      return Path.Combine(aDirectory, Guid.NewGuid().ToString() + ".tmp");
    }

    private void TestCreateAndDeleteFile(string aDirectory)
    {
      String fileName = GetTemporaryFileName(aDirectory);

      Boolean exceptionOccured = false;
      Boolean fileWasWritten = false;

      try
      {
        // Writes the 16384-byte static buffer so the probe needs real disk space, not just an
        // empty entry.
        File.WriteAllBytes(fileName, testBytes);
        fileWasWritten = true;
      }
      catch
      {
        exceptionOccured = true;
      }
      finally
      {
        try
        {
          if (fileWasWritten)
          {
            // Deletion errors are swallowed so cleanup never hides the write result; only a failed
            // write throws.
            File.Delete(fileName);
          }
        }
        catch
        {
        }
      }
      if (exceptionOccured)
      {
        throw new InvalidOperationException(String.Format("Can't write files to destination '{0}'.\r\nNo such directory found or user has no write access to a directory.", snapshotsDestination));
      }
    }

    /// <summary>
    /// Passed to the thread factory as the stop callback; forwards the id to ThreadStop
    /// subscribers.
    /// </summary>
    internal void SnapshotRecordingThreadStop(Int32 aThreadId)
    {
      OnRaiseThreadStop(aThreadId);
    }
  }
}
