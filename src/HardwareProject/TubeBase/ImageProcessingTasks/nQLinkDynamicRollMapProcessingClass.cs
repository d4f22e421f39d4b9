/*
 * Dynamic roll map processor for QLink: it keeps the base worker loop but creates its thread
 * through the QLink roll map factory, logs its own start message and queues display tasks on
 * SequentialTasks.ConcurrentTasksQLink.
 */
using System.Threading;
using TubeRecorder.DefectFile;
using TubeSystem;
using TubeSystem.Objects.Orders;

namespace TubeBase
{
    public class nQLinkDynamicRollMapProcessingClass : nqDynamicRollMapProcessingClass
    {
        /// <summary>
        /// The base constructor calls the overridden ThreadCreate, so the QLink factory is used
        /// from the first start.
        /// </summary>
        public nQLinkDynamicRollMapProcessingClass(DefectImageBuffers aImageBuffers,
            RollTicket aTicket, nqDefectFile aDefectFileW, bool aConvertMaskToBgra)
            : base(aImageBuffers, aTicket, aDefectFileW, aConvertMaskToBgra)
        {
        }

        protected override nqThread ThreadCreate()
        {
            return nqQLinkRollMapUIProcessingThreadFactory.Instance.CreateThread(DynamicRollMapProcessingThread);
        }

        protected override string StartString
        {
            get { return "Try to create and start QLink Roll Map processing thread."; }
        }

        protected override void NotifyThread(ShowDefectImageTask task)
        {
            SequentialTasks.ConcurrentTasksQLink.Add(task);
        }
    }
}
