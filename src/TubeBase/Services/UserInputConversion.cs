/*
 * Converts lengths between the internal millimetre and metre values and the user's chosen unit
 * system, and turns typed text back into internal values. Conversions use a cached metric flag.
 * That flag is refreshed from the system settings when the unit-changed event fires, and
 * UserFormatChanged is raised only when it actually flips.
 */
using Convert = AuxiliaryFunctions.Convert;
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;
using TubeContracts;

namespace TubeBase.Services
{
    public class UserInputConversion : IUserInputConversionService
    {
        private bool initialized;

        public UserInputConversion()
        {
            ServiceExtensions.Register(this);
        }

        public bool Initialized
        {
            get { return this.initialized; }
        }

        public void Initialize()
        {
            GD.SystemProvider.UpdateUnitChangedEvent += this.UserFormatSettingChanged;
            this.currentlyMetric = IsMetric();
            this.initialized = true;
        }

        public ServiceType ServiceType
        {
            get { return ServiceType.InputConversion; }
        }

        private static bool IsMetric()
        {
            // Missing system settings count as metric.
            return GD.SystemSettings == null || GD.SystemSettings.bMetric;
        }

        /// <summary>
        /// Starts as metric until Initialize reads the settings.
        /// </summary>
        private bool currentlyMetric = true;

        private void UserFormatSettingChanged()
        {
            var metric = IsMetric();
            if (this.currentlyMetric != metric)
            {
                this.currentlyMetric = metric;
                this.UserFormatChanged?.Invoke();
            }
        }

        public string UserUnitMM
        {
            get
            {
                // The unit labels read the live setting, while the conversions below use the
                // cached flag.
                return IsMetric()
                           ? "mm"
                           : "inch";
            }
        }

        public string UserUnitM
        {
            get
            {
                return IsMetric()
                           ? "m"
                           : "ft";
            }
        }

        public string MMToUser(double value, string format = null)
        {
            if (this.currentlyMetric == false)
            {
                value = Convert.Length.From_mm_To_inch(value);
            }

            // A null format uses the default ToString; otherwise format is a composite string such
            // as "{0:F2}".
            return format == null ? value.ToString() : string.Format(format, value);
        }

        public string MToUser(double value, string format = null)
        {
            if (this.currentlyMetric == false)
            {
                value = Convert.Length.From_m_To_ft(value);
            }

            return format == null ? value.ToString() : string.Format(format, value);
        }

        public double UserToMM(string textInput, double defaultValue)
        {
            double value = defaultValue;
            // TryParse sets value to 0 on failure, so the default is restored on the next line;
            // only parsed text is converted, e.g. "abc" with default 5 gives 5 even in inch mode.
            bool parsed = double.TryParse(textInput, out value);
            value = parsed ? value : defaultValue;
            if (parsed && this.currentlyMetric == false)
            {
                value = Convert.Length.From_inch_To_mm(value);
            }

            return value;
        }

        public double UserToM(string textInput, double defaultValue)
        {
            double value = defaultValue;
            // The same rule holds for metres and feet: the default is returned without conversion.
            bool parsed = double.TryParse(textInput, out value);
            value = parsed ? value : defaultValue;
            if (parsed && this.currentlyMetric == false)
            {
                value = Convert.Length.From_ft_To_m(value);
            }

            return value;
        }

        public event System.Action UserFormatChanged = () => { };
    }
}
