/*
 * Maps an nqLanguage value to a two-letter neutral culture and applies it to the given thread's
 * formatting and UI cultures. It then points the UserMessages resource lookup at that same
 * culture.
 */
using System.Threading;
using TubeResources;

namespace TubeBase
{
    /// <summary>
    ///     extension class for thread management
    /// </summary>
    public static class ThreadExtension
    {
        /// <summary>
        ///     set a thread language based on nqLanguage
        /// </summary>
        /// <param name="t">if source thread</param>
        /// <param name="aLanguage">Language of choice</param>
        public static void SetThreadLanguage(this Thread t, nqLanguage aLanguage)
        {
            // Each case builds a new neutral culture from a two-letter code. For example, nqGerman
            // gives "DE", so dates, numbers and resource strings all resolve to German.
            switch (aLanguage)
            {
                case nqLanguage.nqGerman:
                    t.CurrentCulture = new System.Globalization.CultureInfo("DE");
                    // The UI culture reuses the formatting culture so formatting and resource
                    // lookup always agree on one language.
                    t.CurrentUICulture = t.CurrentCulture;
                    break;

                case nqLanguage.nqFrench:
                    t.CurrentCulture = new System.Globalization.CultureInfo("FR");
                    t.CurrentUICulture = t.CurrentCulture;
                    break;

                case nqLanguage.nqItalian:
                    t.CurrentCulture = new System.Globalization.CultureInfo("IT");
                    t.CurrentUICulture = t.CurrentCulture;
                    break;

                case nqLanguage.nqSpanish:
                    t.CurrentCulture = new System.Globalization.CultureInfo("ES");
                    t.CurrentUICulture = t.CurrentCulture;
                    break;

                case nqLanguage.nqChinese:
                    t.CurrentCulture = new System.Globalization.CultureInfo("ZH");
                    t.CurrentUICulture = t.CurrentCulture;
                    break;

                case nqLanguage.nqJapanese:
                    t.CurrentCulture = new System.Globalization.CultureInfo("JA");
                    t.CurrentUICulture = t.CurrentCulture;
                    break;
                case nqLanguage.nqNetherland:
                    t.CurrentCulture = new System.Globalization.CultureInfo("NL");
                    t.CurrentUICulture = t.CurrentCulture;
                    break;
                default:
                    // Any enum value without its own case, including unlisted languages, falls
                    // back to English.
                    t.CurrentCulture = new System.Globalization.CultureInfo("EN");
                    t.CurrentUICulture = t.CurrentCulture;
                    break;
            }
            // UserMessages.Culture is set through the type, not the thread, so the last call from
            // any thread decides the culture for every caller of UserMessages.
            UserMessages.Culture = t.CurrentUICulture;
        }
    }
}
