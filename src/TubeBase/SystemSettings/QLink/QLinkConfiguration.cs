/*
 * Holds QLink press settings: barcode use, NAS handling, shell command templates for talking to
 * the QLink device, and the regular expression with named groups used to split scanned roll IDs.
 * Instances are built only inside the assembly or by subclasses. Setting IsDeserializing while
 * properties are filled keeps UseBarcodeChanged quiet during loading.
 */
using System;
using System.Xml.Serialization;
using TubeStorage.Xml;
using TubeSystem;
using TubeSystem.Workflow;

namespace TubeBase.SystemSettings.QLink
{
    public class QLinkConfiguration : ICustomDeserializable
    {
        static readonly string[] s_DefaultNamedCaptureGroups = new string[] { nqConst.KeyName_OrderID, nqConst.KeyName_ArticleID, nqConst.KeyName_RollID };

        /// <summary>
        /// The groups nest, so one match fills all three. For the default sample "A704771.01-01",
        /// ArticleID is "A704771", OrderID is "A704771.01" and RollID is the whole string.
        /// </summary>
        static readonly string s_DefaultExpression = ("(?<" +
                                                        nqConst.KeyName_RollID +
                                                        ">(?<" +
                                                        nqConst.KeyName_OrderID +
                                                        ">(?<" +
                                                        nqConst.KeyName_ArticleID +
                                                        ">[\\w]+)\\.([\\w]+))-([\\w]+))");
        static readonly string s_DefaultSample = "A704771.01-01";
        private bool m_UseBarcode;
        private bool m_LoadArticleAutomatically;

        public event Action<bool> UseBarcodeChanged = a => { };

        /// <summary>
        /// Raises UseBarcodeChanged only for a real change made outside deserialization.
        /// </summary>
        public bool UseBarcode { get { return m_UseBarcode; } set { if (m_UseBarcode != value) { m_UseBarcode = value; if (!IsDeserializing) { UseBarcodeChanged(value); } } } }

        public bool LoadArticleAutomatically { get { return m_LoadArticleAutomatically; } set { if (m_LoadArticleAutomatically != value) { m_LoadArticleAutomatically = value; } } }
        public bool NasInUse { get; set; } = true;
        public bool ShutdownNas { get; set; }

        public string MacAddress { get; set; }

        public string PressName { get; set; } = string.Empty;

        /// <summary>
        /// The three Public* values are excluded from XML and exist only at runtime.
        /// </summary>
        [XmlIgnore]
        public string PublicQLinkIPAddress { get; set; } = string.Empty;

        [XmlIgnore]
        public string PublicQLinkHostName { get; set; } = string.Empty;

        [XmlIgnore]
        public string PublicQLinkMacAddress { get; set; } = string.Empty;

        public string CommunicationCommand { get; set; } = "plink.exe";

        /// <summary>
        /// A format string with two placeholders, filled by the code that runs
        /// CommunicationCommand.
        /// </summary>
        public string Login { get; set; } = "{0} -P 22 -ssh -l admin -pw <PASSWORD> -v {1}";

        public string ShutDownCommand { get; set; } = "poweroff";

        public string NetworkInfoCommand { get; set; } = "ifconfig {0}";

        public string NSLookupCommand { get; set; } = "nslookup {0}";

        /// <summary>
        /// A single comma-separated string of device names, not a list.
        /// </summary>
        public string NetworkDevices { get; set; } = "eth0,eth1";

        /// <summary>
        /// Starts out pointing at the shared static default array, not a copy.
        /// </summary>
        private string[] m_NamedCaptureGroups = s_DefaultNamedCaptureGroups;

        public string[] NamedCaptureGroups { get { return m_NamedCaptureGroups; } set { if (m_NamedCaptureGroups != value) { m_NamedCaptureGroups = value; } } }
        private string m_InputExpression = s_DefaultExpression;
        public string InputExpression { get { return m_InputExpression; } set { if (m_InputExpression != value) { m_InputExpression = value; } } }
        private string m_LastSample = s_DefaultSample;

        public string LastSample { get { return m_LastSample; } set { if (m_LastSample != value) { m_LastSample = value; } } }

        [XmlIgnore]
        public bool IsDeserializing { get; set; }

        private nqUserSettings m_UserSettings;

        /// <summary>
        /// Restricted so that only code in this assembly or a subclass creates the configuration.
        /// </summary>
        protected internal QLinkConfiguration() { }

        public void SetUserSettings(nqUserSettings aUserSettings)
        {
            m_UserSettings = aUserSettings;
        }
    }
}
