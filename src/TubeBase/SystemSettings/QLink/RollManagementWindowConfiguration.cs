/*
 * Bundles what a roll management window needs: operation mode, roll ticket sources, job info, the
 * loaded roll, the inversion flag and optional QLink settings. Everything is fixed by the
 * constructor except LoadInverted. Barcode and expression settings are passed through from the
 * QLink configuration, with neutral defaults when none was given.
 */
using AuxiliaryFunctions;
using TubeContracts.Enums;
using TubeSystem.Objects.Orders;
using TubeSystem.Workflow;
using TubeSystem.Workflow.DirectoryQueues;

namespace TubeBase.SystemSettings.QLink
{
    public class RollManagementWindowConfiguration : IRollManagementWindowConfiguration
    {
        private QLinkOperationMode m_Mode;
        public QLinkOperationMode Mode { get { return m_Mode; } }

        private RollTicketSources m_RollTicketSources;
        public RollTicketSources RollTicketSources { get { return m_RollTicketSources; } }

        private ProductionInfo m_JobInfo;
        public ProductionInfo JobInfo { get { return m_JobInfo; } }

        private RollTicket m_LoadedRoll;
        public RollTicket LoadedRoll { get { return m_LoadedRoll; } }

        private bool m_LoadInverted = true;
        public bool LoadInverted { get { return m_LoadInverted; } set { m_LoadInverted = value; } }

        private QLinkConfiguration m_QLinkConfig;
        public string InputExpression { get { return m_QLinkConfig == null ? string.Empty : m_QLinkConfig.InputExpression; } }
        /// <summary>
        /// Without a QLink configuration this yields one empty group name rather than an empty
        /// array.
        /// </summary>
        public string[] NamedGroups { get { return m_QLinkConfig == null ? new string[] { string.Empty } : m_QLinkConfig.NamedCaptureGroups; } }
        public bool UseBarcode { get { return m_QLinkConfig == null ? false : m_QLinkConfig.UseBarcode; } }
        /// <summary>
        /// Only mode, sources, job info and roll are required; inversion defaults to true and QLink
        /// settings to none.
        /// </summary>
        public RollManagementWindowConfiguration(QLinkOperationMode mode, RollTicketSources rollTicketQueues, ProductionInfo jobInfo, RollTicket loadedRoll, bool loadInverted = true, QLinkConfiguration qlinkConfig = null)
        {
            m_Mode = mode;
            m_RollTicketSources = rollTicketQueues;
            m_JobInfo = jobInfo;
            m_LoadedRoll = loadedRoll;
            m_LoadInverted = loadInverted;
            m_QLinkConfig = qlinkConfig;
        }
    }
}
