/*
 * Defines a closed set of edge-enhancement presets and the base types for localizable inspection
 * settings. Each of the four presets registers itself during static initialization, keyed by
 * lowercased name, lowercased GUI label and integer value. The explicit casts from string and int
 * search those keys, and the type converter routes string conversion through the casts. The
 * settings dictionary turns each entry's per-language table into a key-to-display-text map,
 * falling back from the current UI language to English and then to the key itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Globalization;
using System.Xml.Serialization;

namespace TubeBase;

[TypeConverter(typeof(nqEdgeEnhancementConverter))]
public sealed class nqEdgeEnhancement
{
    /// <summary>
    /// Static initializers run in declaration order, so these collections must stay above the
    /// preset fields; the preset constructors write into them and would find them null otherwise.
    /// </summary>
    private static readonly List<string> GUINamesList = new List<string>();
    /// <summary>
    /// Filled on the first GUINames call from GUINamesList. All presets exist by then, since they
    /// are built during type initialization, and the same array is handed to every caller.
    /// </summary>
    private static string[] GUINamesStrings = null;
    private static readonly Dictionary<string, nqEdgeEnhancement> instanceName = new Dictionary<string, nqEdgeEnhancement>();
    private static readonly Dictionary<string, nqEdgeEnhancement> instanceGUI = new Dictionary<string, nqEdgeEnhancement>();
    private static readonly Dictionary<int, nqEdgeEnhancement> instanceValue = new Dictionary<int, nqEdgeEnhancement>();

    public static readonly nqEdgeEnhancement None = new nqEdgeEnhancement(0, "NONE", "None", 0);
    public static readonly nqEdgeEnhancement Weak = new nqEdgeEnhancement(1, "WEAK", "Weak", 4);
    public static readonly nqEdgeEnhancement Medium = new nqEdgeEnhancement(2, "MEDIUM", "Medium", 7);
    public static readonly nqEdgeEnhancement Strong = new nqEdgeEnhancement(3, "STRONG", "Strong", 9);
    /// <summary>
    /// Default is the None instance itself, not a fifth preset, so it adds nothing to the lookup
    /// tables or GUI names.
    /// </summary>
    public static readonly nqEdgeEnhancement Default = None;

    private readonly string name;
    private readonly int value;
    private readonly string defaultGUIName;
    private readonly uint sharpenValue;

    private nqEdgeEnhancement(int value, string name, string GUI, uint SharpenValue)
    {
        this.name = name;
        this.value = value;
        this.defaultGUIName = GUI;
        this.sharpenValue = SharpenValue;

        // Keys are lowercased so lookups ignore case; the indexer means a repeated name or value
        // would replace the earlier instance instead of throwing.
        instanceName[name.ToLowerInvariant()] = this;
        instanceValue[value] = this;
        instanceGUI[GUI.ToLowerInvariant()] = this;
        GUINamesList.Add(GUI);
    }

    /// <summary>
    /// Returns the upper-case internal name, the same text the string cast and the converter write,
    /// not the GUI label.
    /// </summary>
    public override string ToString()
    {
        return this.name;
    }

    public string ToGuiString()
    {
        return this.defaultGUIName;
    }

    public static string[] GUINames()
    {
        if (GUINamesStrings == null)
        {
            GUINamesStrings = GUINamesList.ToArray();
        }
        return GUINamesStrings;
    }

    public static explicit operator string(nqEdgeEnhancement nqEdgeEnhancement)
    {
        return nqEdgeEnhancement.name;
    }

    /// <summary>
    /// Null or blank input yields None; otherwise the internal name is tried before the GUI label.
    /// Input is not trimmed, so "medium" gives Medium but " Medium" throws InvalidCastException.
    /// </summary>
    public static explicit operator nqEdgeEnhancement(string str)
    {
        if (string.IsNullOrWhiteSpace(str))
        {
            return Default;
        }

        if (instanceName.TryGetValue(str.ToLowerInvariant(), out nqEdgeEnhancement result))
        {
            return result;
        }

        if (instanceGUI.TryGetValue(str.ToLowerInvariant(), out result))
        {
            return result;
        }

        throw new InvalidCastException();
    }

    /// <summary>
    /// Only 0 to 3 are registered; any other value, such as 4, throws InvalidCastException.
    /// </summary>
    public static explicit operator nqEdgeEnhancement(int val)
    {
        if (instanceValue.TryGetValue(val, out nqEdgeEnhancement result))
        {
            return result;
        }

        throw new InvalidCastException();
    }

    /// <summary>
    /// XmlIgnore keeps this per-preset value out of XML output; it is fixed by the preset, e.g. 7
    /// for Medium.
    /// </summary>
    [XmlIgnore]
    public uint SharpenValue
    {
        get
        {
            return this.sharpenValue;
        }
    }
}

public class nqEdgeEnhancementConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
    {
        return sourceType == typeof(string);
    }

    public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
    {
        // Goes through the explicit string cast, so blank input gives None and unknown text throws
        // InvalidCastException.
        return (nqEdgeEnhancement)(string)value;
    }

    public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
    {
        return destinationType == typeof(string);
    }

    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
    {
        return value == null ? null : (string)(nqEdgeEnhancement)value;
    }
}

/// <summary>
/// Holds display texts keyed by two-letter language code; StringDictionary treats keys
/// case-insensitively.
/// </summary>
public class nqLocalization : System.Collections.Specialized.StringDictionary
{
}

public class nqBaseInspectionSettings<T> : Dictionary<string, T> where T : nqBaseInspectionSetting
{
    public void Add(string key, T value)
    {
        base.Add(key, value);
    }

    // needed for xml serialization
    public void Add(object key, object value)
    {
        // Both casts are checked at run time, so a non-string key or a value of the wrong type
        // throws InvalidCastException; a repeated key throws from Dictionary.Add.
        Add((string)key, (T)value);
    }

    /// <summary>
    /// For localizable entries, picks the text for the current UI language (for example "de"), else
    /// English, else the key. Non-localizable entries map to their own key.
    /// </summary>
    private Dictionary<string, string> GetLocalizedKeyNamesAsDictionaryBase()
    {
        Dictionary<string, string> dic = new Dictionary<string, string>();

        string culture = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower();

        foreach (KeyValuePair<string, T> entry in this)
        {
            if (entry.Value.Localizable)
            {
                string displayString;

                if (entry.Value.Localization.ContainsKey(culture))
                {
                    displayString = entry.Value.Localization[culture];
                }
                else if (entry.Value.Localization.ContainsKey("en"))
                {
                    displayString = entry.Value.Localization["en"];
                }
                else
                {
                    displayString = entry.Key;
                    // The key is stored as the English text, so the setting's table changes and
                    // later calls take the English branch.
                    entry.Value.Localization.Add("en", entry.Key);
                }

                dic.Add(entry.Key, displayString);
            }
            else
            {
                dic.Add(entry.Key, entry.Key);
            }
        }
        return dic;
    }

    /// <summary>
    /// Same lookup over any sequence, such as a filtered query of a settings dictionary; a key
    /// occurring twice in the sequence makes dic.Add throw.
    /// </summary>
    private static Dictionary<string, string> GetLocalizedKeyNamesAsDictionaryBase(IEnumerable<KeyValuePair<string, T>> linq)
    {
        Dictionary<string, string> dic = new Dictionary<string, string>();

        string culture = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
        foreach (KeyValuePair<string, T> entry in linq)
        {
            if (entry.Value.Localizable)
            {
                string displayString;

                if (entry.Value.Localization.ContainsKey(culture))
                {
                    displayString = entry.Value.Localization[culture];
                }
                else if (entry.Value.Localization.ContainsKey("en"))
                {
                    displayString = entry.Value.Localization["en"];
                }
                else
                {
                    displayString = entry.Key;
                    entry.Value.Localization.Add("en", entry.Key);
                }

                dic.Add(entry.Key, displayString);
            }
            else
            {
                dic.Add(entry.Key, entry.Key);
            }
        }
        return dic;
    }

    private object[] GetLocalizedKeyNames()  // WARNING: used by external source using reflection! do not remove!
    {
        Dictionary<string, string> dic = this.GetLocalizedKeyNamesAsDictionaryBase();
        object[] entrySet = new object[dic.Count];
        int counter = 0;

        foreach (KeyValuePair<string, string> kv in dic)
        {
            entrySet[counter] = new nqLocalizedDictionaryEntry<string>(kv);
            counter++;
        }

        return entrySet;
    }

    public Dictionary<string, string> GetLocalizedKeyNamesRange()
    {
        return GetLocalizedKeyNamesAsDictionaryBase();
    }

    public static Dictionary<string, string> GetLocalizedKeyNamesRange(IEnumerable<KeyValuePair<string, T>> linq)
    {
        return GetLocalizedKeyNamesAsDictionaryBase(linq);
    }
}

public class nqBaseInspectionSetting
{
    private bool mLocalizable = true;
    private nqLocalization mLocalization = new nqLocalization();

    protected bool mChanged = false;

    public bool Localizable
    {
        get { return this.mLocalizable; }
        set { this.mLocalizable = value; }
    }

    /// <summary>
    /// Returns null while Localizable is false even though the stored table is kept; switching
    /// Localizable back to true exposes it again.
    /// </summary>
    public nqLocalization Localization
    {
        get
        {
            if (!this.mLocalizable)
            {
                return null;
            }

            return this.mLocalization;
        }
        set { this.mLocalization = value; }
    }

    public bool IsChanged()
    {
        return this.mChanged;
    }
}
