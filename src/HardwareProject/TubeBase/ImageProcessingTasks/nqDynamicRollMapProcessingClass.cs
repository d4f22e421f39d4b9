/*
 * Runs one worker thread that turns requested defect file entries into display tasks. A caller
 * posts entry numbers through SelectStorageIndicies and signals an auto-reset event; the worker
 * wakes, claims each pending number with a compare-exchange, reads the entry from a read-only
 * defect file instance, fills the shared image buffers and queues a ShowDefectImageTask. Shutdown
 * posts int.MinValue to both indices so the loop ends, then joins the thread. Subclasses change
 * the thread factory, start message and target queue through ThreadCreate, StartString and
 * NotifyThread.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using TubeSystem;
using TubeSystem.Objects.Orders;

namespace TubeBase
{
    using TubeRecorder.DefectFile;
    public class nqDynamicRollMapProcessingClass : IDisposable
    {

        public void Dispose() 
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The worker is stopped even on the finalizer path, but the reader is disposed only on an
        /// explicit Dispose and only when its mode is not fmReadOnlyFast.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                ShutdownDynamicRollMapProcessingThread();
                if (disposing && (defectFileR != null) && (defectFileR.Mode != nqDefectFile.nqDefectFileMode.fmReadOnlyFast))
                {
                    defectFileR.Dispose();
                    defectFileR = null;
                }
                disposed = true;
            }
        }
        ~nqDynamicRollMapProcessingClass()
        {
            Dispose(false);
        }


        protected DefectImageBuffers imageBuffers;

        /// <summary>
        /// Each Set releases one WaitOne, so several posts before the worker wakes collapse into
        /// one pass that reads the latest indices.
        /// </summary>
        readonly AutoResetEvent _queueNotifier = new AutoResetEvent(false);

        nqDefectFile defectFileR;
        /// <summary>
        /// Pending entry numbers shared with the worker: above 0 is a request, 0 means nothing
        /// pending, int.MinValue tells the worker to exit.
        /// </summary>
        volatile int selectedDefectStorageIndex;
        volatile int selectedEventStorageIndex;
        volatile uint selectedDefectWasteMask;
        public bool UseQLinkMessageTasks = false;
        private bool disposed = false;
        bool convertMaskToBgra;

        protected nqDynamicRollMapProcessingClass()
        {
            // сделал для переопределения класса. 
        }
        /// <summary>
        /// <para>
        /// создает поток для процессинга динамической развертки
        /// </para>
        /// </summary>
        public nqDynamicRollMapProcessingClass(DefectImageBuffers aImageBuffers, 
                                            RollTicket aTicket, nqDefectFile aDefectFileW, bool aConvertMaskToBgra)
        {            
            this.imageBuffers = aImageBuffers;
            this.convertMaskToBgra = aConvertMaskToBgra;
            SetDefectFile(aDefectFileW, aTicket);
            RecreateDynamicRollMapProcessingThread();
        }

        /// <summary>
        /// A new post replaces any request the worker has not yet claimed, so only the latest
        /// defect and event indices are handled.
        /// </summary>
        public void SelectStorageIndicies(int aDefectStorageIndex,
            int aEventStorageIndex, uint wasteMask)
        {
            selectedDefectStorageIndex = aDefectStorageIndex;
            selectedEventStorageIndex = aEventStorageIndex;
            selectedDefectWasteMask = wasteMask;
            _queueNotifier.Set();
        }

        RollTicket rollTicket;

        nqThread dynamicRollMapProcessingThread = null;
        private void RecreateDynamicRollMapProcessingThread()
        {
            ShutdownDynamicRollMapProcessingThread();
            StartDynamicRollMapProcessingThread();
        }

        private void ShutdownDynamicRollMapProcessingThread()
        {
            if (dynamicRollMapProcessingThread != null)
            {
                nqLog.LogInfo("Try to shutdown {0} with sequency ID {1}.", dynamicRollMapProcessingThread.Name, dynamicRollMapProcessingThread.uniqueSequencyID);
                // The sentinel makes the worker skip both entries and leave its loop; Set wakes it
                // from WaitOne, Join waits for it, and Reset clears any unconsumed signal so a
                // later thread does not wake on it.
                selectedDefectStorageIndex = int.MinValue;
                selectedEventStorageIndex = int.MinValue;
                _queueNotifier.Set();
                dynamicRollMapProcessingThread.Join();
                _queueNotifier.Reset();
                nqLog.LogInfo("{0} with sequency ID {1} is terminated normally.", dynamicRollMapProcessingThread.Name, dynamicRollMapProcessingThread.uniqueSequencyID);
                dynamicRollMapProcessingThread = null;
            }
        }

        private void StartDynamicRollMapProcessingThread()
        {
            // Only one worker may exist; starting again without a shutdown throws.
            if (dynamicRollMapProcessingThread == null)
            {
                nqLog.LogInfo(StartString);
                dynamicRollMapProcessingThread = ThreadCreate();
                nqLog.LogInfo("{0} ID {1} is created.",
                    dynamicRollMapProcessingThread.Name, dynamicRollMapProcessingThread.uniqueSequencyID);
                dynamicRollMapProcessingThread.Start();
            }
            else
            {
                throw new Exception(string.Format("{0} Processing Object is already created!",
                    dynamicRollMapProcessingThread.Name));
            }
        }

        protected virtual nqThread ThreadCreate()
        {
            return nqDynamicRollMapUIProcessingThreadFactory.Instance.CreateThread(DynamicRollMapProcessingThread);
        }

        protected virtual string StartString
        {
            get { return "Try to create and start Dynamic Roll Map processing thread."; }
        }

        /// <summary>
        /// HandleProcessCorruptedStateExceptions lets the catch blocks below receive
        /// corrupted-state exceptions on .NET Framework.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [System.STAThread]
        internal void DynamicRollMapProcessingThread(int aThreadId)
        {
            int threadID = aThreadId;
            try
            {
                nqLog.LogInfo("{0} with sequency ID {1} started.", Thread.CurrentThread.Name,threadID);
                while (selectedDefectStorageIndex != int.MinValue)
                {
                    _queueNotifier.WaitOne();
                    int localDefectStorageIndex = selectedDefectStorageIndex;
                    // The exchange resets the request to 0 only if no new one arrived meanwhile:
                    // if 5 is read and the caller then posts 7, the exchange fails, 5 is skipped,
                    // and that post's Set wakes the next pass, which handles 7.
                    if (localDefectStorageIndex > 0 && Interlocked.CompareExchange(ref selectedDefectStorageIndex, 0, localDefectStorageIndex) == localDefectStorageIndex)
                    {
                        ulong entryNumber = (ulong)localDefectStorageIndex;
                        // The waste mask is taken and cleared together with the claimed entry.
                        uint localWasteMask = selectedDefectWasteMask;
                        selectedDefectWasteMask = 0;
                        SelectDefectStorageEntry(entryNumber, localWasteMask);
                    }
                    int localEventStorageIndex = selectedEventStorageIndex;
                    if (localEventStorageIndex > 0 && Interlocked.CompareExchange(ref selectedEventStorageIndex, 0, localEventStorageIndex) == localEventStorageIndex)
                    {
                        SelectEventStorageEntry(localEventStorageIndex);
                    }
                    Thread.Sleep(1);
                }
            }
            catch (RuntimeWrappedException ex)
            {
                nqLog.LogException(ex);
                var threadname = Thread.CurrentThread.Name;
                // The error is logged on the worker, then posted to the current
                // SynchronizationContext so nqExceptionHandler runs there with the thread name and
                // id.
                System.Threading.SynchronizationContext.Current.Post((state) =>
                    {
                        nqExceptionHandler.HandleExceptionWithID(threadname, ex, threadID);
                    }, null);
            }
            catch (Exception ex)
            {
                nqLog.LogException(ex);
                var threadname = Thread.CurrentThread.Name;
                System.Threading.SynchronizationContext.Current.Post((state) =>
                    {
                        nqExceptionHandler.HandleExceptionWithID(threadname, ex, threadID);
                    }, null);
            }
        }


        private void SelectDefectStorageEntry(ulong aDefectEntryIndex, uint WasteMask)
        {
            // If the entry cannot be read, no task is queued.
            if (defectFileR.GotoAndReadEntry(aDefectEntryIndex, false))
            {
                SelectDefectStorageEntry(defectFileR.CurrentEntry, WasteMask);
            }
        }

        private void SelectEventStorageEntry(int aMeasurementEntryIndex)
        {
        }

        private void SelectDefectStorageEntry(nqDefectFile.EntryData aEntryData, uint wasteMask)
        {
            // Reference entries leave the image buffers untouched but still queue a task, which
            // carries whatever the buffers last held.
            if (!aEntryData.IsReference)
            {
                if (!convertMaskToBgra)
                {
                    nqExclusiveNativeBufferFileExtension.AsDefectMaskToByteBuffer(imageBuffers.DefectMaskImageBuffer, aEntryData, false);
                }
                else
                {
                    aEntryData.AsDefectMaskToBgraBuffer(imageBuffers.DefectMaskImageBuffer);
                }
                aEntryData.AsDefectImageToBuffer(imageBuffers.DefectImageBuffer);
                aEntryData.AsReferenceImageToBuffer(imageBuffers.ReferenceImageBuffer);
            }
            var task = new ShowDefectImageTask()
            {
                RegQuality = aEntryData.RegQuality,
                WasteMask = wasteMask,
                RollTicket = rollTicket,
                DefectImages = imageBuffers,
            };
            NotifyThread(task);
        }

        protected virtual void NotifyThread(ShowDefectImageTask task)
        {
            SequentialTasks.ConcurrentTasks.Add(task);
        }

        /// <summary>
        /// здесь сделанно чтение буфера с грани, чтобы не было ошибок при считывании файла во время его записи
        /// </summary>
        public void SetDefectFile(nqDefectFile defectFile, RollTicket aTicket)
        {
            // A file not in fmReadOnlyFast mode is replaced by a read-only instance created here,
            // which Dispose later releases; an fmReadOnlyFast file is used as given and stays with
            // its owner.
            if (defectFile.Mode != nqDefectFile.nqDefectFileMode.fmReadOnlyFast)
            {
                defectFileR = defectFile.CreateSharedReadOnlyInstance();                
            }
            else
            {
                defectFileR = defectFile;
            }
            this.rollTicket = aTicket;
        }

        public ThreadState? ThreadState
        {
            // Null before a worker is created and again after shutdown.
            get { return dynamicRollMapProcessingThread == null ? (ThreadState?)null : dynamicRollMapProcessingThread.ThreadState; }
        }
    }    
}
