namespace TubeBase
{
    /// <summary>
    /// The languages of the user interface.
    /// </summary>
    public enum nqLanguage
    {
        nqEnglish,
        nqGerman,
        nqFrench,
        nqItalian,
        nqSpanish,
        nqChinese,
        nqJapanese,
        nqNetherland,
        nqBulgarian,
        nqRussian
    }
}
