/*
 * Defines an emergency error record that turns a stop interval and belt speed into lost meters. It
 * also sets the UI language: InitLanguage picks a language from the command line or settings and
 * passes it to SetCurrentThreadLanguage. That method sets the current thread's culture and the
 * resource culture used by UserMessages.
 */
using AuxiliaryFunctions;
using System;
using System.Globalization;
using System.Threading;
using TubeResources;
using static AuxiliaryFunctions.CommandLineParser;

namespace TubeBase
{
    public struct EmergencyError
    {
        public ErrorType Type;
        public DateTime Start;
        public DateTime Stop;
        public double CurrentSpeed_MperS;
        public bool Active => Type == ErrorType.Active;
        /// <summary>
        /// Speed times duration, e.g. 2.5 m/s for 40 s gives 100 m. It turns negative if Stop is
        /// before Start, and it is meaningless while Stop is still default.
        /// </summary>
        public double LostMeters => CurrentSpeed_MperS * Duration.TotalSeconds;
        public TimeSpan Duration => Stop.Subtract(Start);

        public enum ErrorType
        {
            None,
            Active,
            CameraReset
        }
    }
    public class TubeScanLanguages
    {
        /// <summary>
        /// Command-line "l:" takes precedence over "ls:", and either overrides the passed language.
        /// The reassigned parameter is local, so the caller's value is unchanged.
        /// </summary>
        public static void InitLanguage(nqLanguage language)
        {
           

            if (CommandLineParser.Arguments.Instance["l:(.+)"].IsSet)
            {
                language = GetLanguage(CommandLineParser.Arguments.Instance["l:(.+)"].Values[0]);
                SetCurrentThreadLanguage(language);
                return;
            }
            else if (CommandLineParser.Arguments.Instance["ls:(.+)"].IsSet)
            {
                language = GetLanguage(CommandLineParser.Arguments.Instance["ls:(.+)"].Values[0]);
                SetCurrentThreadLanguage(language);
                return;
            }

            SetCurrentThreadLanguage(language);
        }

        /// <summary>
        /// Unlike "l:", an "ls:" argument is also written back into the settings, so it persists
        /// beyond this session.
        /// </summary>
        public static void InitLanguage(nqSystemSettings settings)
        {
            InitLanguage(settings.CurrentLanguage);

            if (CommandLineParser.Arguments.Instance["ls:(.+)"].IsSet)
            {
                nqLanguage language = GetLanguage(CommandLineParser.Arguments.Instance["ls:(.+)"].Values[0]);
                settings.CurrentLanguage = language;
            }
        }

        public static void SetCurrentThreadLanguage(nqLanguage aLanguage)
        {
            // Only the calling thread is changed; other threads keep their own culture.
            Thread current = System.Threading.Thread.CurrentThread;

            switch (aLanguage)
            {
                case nqLanguage.nqGerman:
                    current.CurrentCulture = new CultureInfo("DE");
                    current.CurrentUICulture = current.CurrentCulture;
                    break;
                case nqLanguage.nqFrench:
                    current.CurrentCulture = new CultureInfo("FR");
                    current.CurrentUICulture = current.CurrentCulture;
                    break;
                case nqLanguage.nqItalian:
                    current.CurrentCulture = new CultureInfo("IT");
                    current.CurrentUICulture = current.CurrentCulture;
                    break;
                case nqLanguage.nqSpanish:
                    current.CurrentCulture = new CultureInfo("ES");
                    current.CurrentUICulture = current.CurrentCulture;
                    break;
                case nqLanguage.nqChinese:
                    current.CurrentCulture = new CultureInfo("ZH");
                    current.CurrentUICulture = current.CurrentCulture;
                    break;
                case nqLanguage.nqJapanese:
                    current.CurrentCulture = new CultureInfo("JA");
                    current.CurrentUICulture = current.CurrentCulture;
                    break;
                case nqLanguage.nqNetherland:
                    current.CurrentCulture = new CultureInfo("NL");
                    current.CurrentUICulture = current.CurrentCulture;
                    break;
                case nqLanguage.nqBulgarian:
                    current.CurrentCulture = new CultureInfo("BG");
                    current.CurrentUICulture = current.CurrentCulture;
                    break;
                case nqLanguage.nqRussian:
                    current.CurrentCulture = new CultureInfo("RU");
                    current.CurrentUICulture = current.CurrentCulture;
                    break;
                default:
                    // Any language without its own case, including English, gets the English
                    // culture.
                    current.CurrentCulture = new CultureInfo("EN");
                    current.CurrentUICulture = current.CurrentCulture;
                    break;
            }

            // The resource class follows the UI culture, so its messages are localized even when
            // read from other threads.
            UserMessages.Culture = current.CurrentUICulture;
        }

        /// <summary>
        /// Matches case-insensitively on the prefix, so "DE-ch" gives German and an unknown code
        /// such as "pt" falls back to English.
        /// </summary>
        private static nqLanguage GetLanguage(string langStr)
        {
            if (langStr.StartsWith("de", StringComparison.InvariantCultureIgnoreCase))
                return nqLanguage.nqGerman;
            if (langStr.StartsWith("fr", StringComparison.InvariantCultureIgnoreCase))
                return nqLanguage.nqFrench;
            if (langStr.StartsWith("it", StringComparison.InvariantCultureIgnoreCase))
                return nqLanguage.nqItalian;
            if (langStr.StartsWith("es", StringComparison.InvariantCultureIgnoreCase))
                return nqLanguage.nqSpanish;
            if (langStr.StartsWith("zh", StringComparison.InvariantCultureIgnoreCase))
                return nqLanguage.nqChinese;
            if (langStr.StartsWith("ja", StringComparison.InvariantCultureIgnoreCase))
                return nqLanguage.nqJapanese;
            if (langStr.StartsWith("nl", StringComparison.InvariantCultureIgnoreCase))
                return nqLanguage.nqNetherland;
            if (langStr.StartsWith("bg", StringComparison.InvariantCultureIgnoreCase))
                return nqLanguage.nqBulgarian;
            if (langStr.StartsWith("ru", StringComparison.InvariantCultureIgnoreCase))
                return nqLanguage.nqRussian;

            return nqLanguage.nqEnglish;
        }
    }
}
