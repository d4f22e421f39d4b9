/*
 * Defines two string-backed setting types, waste mode and waste data reduction, and a
 * configuration object that stores the chosen values. Each type is a fixed set of instances with a
 * matching enum. At type initialization each instance registers itself in static lookup tables, so
 * a string resolves by internal name or GUI text, ignoring case, and an int or enum resolves by
 * number. A TypeConverter on each type sends string conversion through the same casts. The
 * configuration casts every assigned string first, which keeps its string and enum fields in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Xml.Serialization;
using AuxiliaryFunctions;

namespace TubeBase
{
	/// <summary>
	/// wmDefault aliases wmNone (0), so wmLaneWaste is set to 2 explicitly; left implicit it would
	/// follow wmDefault as 1 and clash with wmWebWaste.
	/// </summary>
	public enum nqWasteMode
	{
		wmNone,
		wmWebWaste,
		wmDefault = wmNone,
		wmLaneWaste = 2
	}

	/// <summary>
	/// Converts only to and from string; ConvertTo ignores destinationType and returns the internal
	/// name, so WEB gives "WEB", not its GUI text.
	/// </summary>
	public class WasteModeConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(String);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
		{
			// A null or blank string yields WasteMode.Default; unknown text throws
			// InvalidCastException.
			return (WasteMode)((String)value);
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			return destinationType == typeof(String);
		}

		public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
		{
			return value == null ? null : (String)((WasteMode)value);
		}
	}

	/// <summary>
	/// The constructor is private, so NONE, WEB and LANE are the only instances and can be compared
	/// by reference.
	/// </summary>
	[TypeConverter(typeof(WasteModeConverter))]
	public sealed class WasteMode
	{
		private readonly string name;
		private readonly int value;
		private readonly string defaultGUIName;
		private static readonly List<string> GUINamesList = new List<string>();
		private static string[] GUINamesStrings = null;

		/// <summary>
		/// Each new instance adds itself to the three lookup tables and appends its GUI text, so
		/// those tables must already exist when the instances below are built.
		/// </summary>
		private WasteMode(int value, String name, String GUI)
		{
			this.name = name;
			this.value = value;
			this.defaultGUIName = GUI;

			instanceName[name.ToLowerInvariant()] = this;
			instanceValue[value] = this;
			instanceGUI[GUI.ToLowerInvariant()] = this;

			GUINamesList.Add(GUI);
		}

		public override String ToString() { return name; }
		public string ToGuiString() { return this.defaultGUIName; }

		/// <summary>
		/// The array is built on the first call and cached, and every caller gets that same array;
		/// its order follows declaration: "Disabled", "Web mode", "Lane mode".
		/// </summary>
		public static String[] GUINames()
		{
			if (GUINamesStrings == null)
			{
				GUINamesStrings = GUINamesList.ToArray();
			}
			return GUINamesStrings;
		}

		/// <summary>
		/// Static fields initialize in text order, so these tables must stay above NONE, WEB and
		/// LANE; placed below them, the constructor would find the tables null.
		/// </summary>
		private static readonly Dictionary<string, WasteMode> instanceName = new Dictionary<string, WasteMode>();
		private static readonly Dictionary<string, WasteMode> instanceGUI = new Dictionary<string, WasteMode>();
		private static readonly Dictionary<int, WasteMode> instanceValue = new Dictionary<int, WasteMode>();

		public static readonly  WasteMode NONE = new WasteMode(0, "NONE", "Disabled");
		public static readonly  WasteMode WEB = new WasteMode(1, "WEB", "Web mode");
		public static readonly  WasteMode LANE = new WasteMode(2, "LANE", "Lane mode");

		/// <summary>
		/// Resolves through instanceValue, so it must come after the instances; wmNone (0) gives
		/// NONE.
		/// </summary>
		public static readonly WasteMode Default = (WasteMode)nqWasteMode.wmNone;

		public static explicit operator String(WasteMode mode)
		{
			return mode.name;
		}

		public static explicit operator nqWasteMode(WasteMode mode)
		{
			return (nqWasteMode)mode.value;
		}

		/// <summary>
		/// Tries the internal name first, then the GUI text, both lowercased: "lane mode" and
		/// "LANE" both give LANE. Surrounding spaces are not trimmed, so " LANE" throws.
		/// </summary>
		public static explicit operator WasteMode(String str)
		{
			if (String.IsNullOrWhiteSpace(str))
			{
				return Default;
			}
			WasteMode result;

			if (instanceName.TryGetValue(str.ToLowerInvariant(), out result))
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
		/// Only the registered values 0, 1 and 2 resolve; any other number, e.g. 3, throws
		/// InvalidCastException.
		/// </summary>
		public static explicit operator WasteMode(int val)
		{
			WasteMode result;
			if (instanceValue.TryGetValue(val, out result))
			{
				return result;
			}
			throw new InvalidCastException();
		}

		public static explicit operator WasteMode(nqWasteMode val)
		{
			WasteMode result;
			if (instanceValue.TryGetValue((int)val, out result))
			{
				return result;
			}
			throw new InvalidCastException();
		}
	}

	/// <summary>
	/// wdrDefault aliases wdrNormal (1), so wdrHeavy continues from it as 2, matching HEAVY's
	/// value.
	/// </summary>
	public enum nqWasteDataReduction
	{
		wdrNone,
		wdrNormal,
		wdrDefault = wdrNormal,
		wdrHeavy
	} 

	/// <summary>
	/// Same string-only conversion as WasteModeConverter, applied to WasteDataReduction.
	/// </summary>
	public class WasteDataReductionConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(String);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
		{
			return (WasteDataReduction)((String)value);
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			return destinationType == typeof(String);
		}

		public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
		{
			return value == null ? null : (String)((WasteDataReduction)value);
		}
	}

	/// <summary>
	/// Follows the same static-order rule as WasteMode, but its Default is NORMAL rather than NONE.
	/// </summary>
	[TypeConverter(typeof(WasteDataReductionConverter))]
	public sealed class WasteDataReduction
	{
		private readonly string name;
		private readonly int value;
		private readonly string defaultGUIName;
		private static readonly List<string> GUINamesList = new List<string>();
		private static string[] GUINamesStrings = null;

		private WasteDataReduction(int value, String name, String GUI)
		{
			this.name = name;
			this.value = value;
			this.defaultGUIName = GUI;

			instanceName[name.ToLowerInvariant()] = this;
			instanceValue[value] = this;
			instanceGUI[GUI.ToLowerInvariant()] = this;

			GUINamesList.Add(GUI);
		}

		public override String ToString() { return name; }
		public string ToGuiString() { return this.defaultGUIName; }

		public static String[] GUINames()
		{
			if (GUINamesStrings == null)
			{
				GUINamesStrings = GUINamesList.ToArray();
			}
			return GUINamesStrings;
		}

		private static readonly Dictionary<string, WasteDataReduction> instanceName = new Dictionary<string, WasteDataReduction>();
		private static readonly Dictionary<string, WasteDataReduction> instanceGUI = new Dictionary<string, WasteDataReduction>();
		private static readonly Dictionary<int, WasteDataReduction> instanceValue = new Dictionary<int, WasteDataReduction>();

		public static readonly WasteDataReduction NONE = new WasteDataReduction(0, "NONE", "No data reduction");
		public static readonly WasteDataReduction NORMAL = new WasteDataReduction(1, "NORMAL", "Normal data reduction");
		public static readonly WasteDataReduction HEAVY = new WasteDataReduction(2, "HEAVY", "Heavy data reduction");

		/// <summary>
		/// Resolves wdrNormal (1) to NORMAL and must stay after the three instances.
		/// </summary>
		public static readonly WasteDataReduction Default = (WasteDataReduction)nqWasteDataReduction.wdrNormal;

		public static explicit operator String(WasteDataReduction reduction)
		{
			return reduction.name;
		}

		public static explicit operator nqWasteDataReduction(WasteDataReduction reduction)
		{
			return (nqWasteDataReduction)reduction.value;
		}

		public static explicit operator WasteDataReduction(String str)
		{
			if (String.IsNullOrWhiteSpace(str))
			{
				return Default;
			}

			WasteDataReduction result;

			if (instanceName.TryGetValue(str.ToLowerInvariant(), out result))
			{
				return result;
			}

			if (instanceGUI.TryGetValue(str.ToLowerInvariant(), out result))
			{
				return result;
			}

			throw new InvalidCastException();
		}

		public static explicit operator WasteDataReduction(int val)
		{
			WasteDataReduction result;
			if (instanceValue.TryGetValue(val, out result))
			{
				return result;
			}
			throw new InvalidCastException();
		}

		public static explicit operator WasteDataReduction(nqWasteDataReduction val)
		{
			WasteDataReduction result;
			if (instanceValue.TryGetValue((int)val, out result))
			{
				return result;
			}
			throw new InvalidCastException();
		}
	}

	/// <summary>
	/// Only Mode, DataReduction, ActivationCount and SampleDistance reach XML; the enum properties
	/// are rebuilt from the strings whenever those are set.
	/// </summary>
	public class nqSystemSettingWasteConfiguration
	{
		[XmlIgnore]
		public nqWasteMode EnumMode
		{
			get { return this.enumMode; }
		}

		/// <summary>
		/// Selected waste mode as string
		/// 
		/// To assign use either:
		///		WasteMode.NONE.ToString() // returns "NONE"
		///		WasteMode.NONE.ToGuiString() // returns "Disabled"
		///		(WasteMode)"NONE"
		/// </summary>
		public string Mode
		{
			get { return this.mode; }
			set 
			{ 
				// The cast runs before any field changes, so unknown text throws and leaves both
				// fields intact. The text is stored as given: assigning "Lane mode" keeps that
				// text in Mode while EnumMode becomes wmLaneWaste.
				WasteMode tmp = (WasteMode)value;
				this.mode = value;
				this.enumMode = (nqWasteMode)tmp; 
			}
		}

		[XmlIgnore]
		public nqWasteDataReduction EnumDataReduction
		{
			get { return this.enumDataReduction; }
		}

		/// <summary>
		/// Selected waste data reduction mode as string.
		/// 
		/// To assign use either:
		///		WasteDataReduction.NONE.ToString() // returns "NONE"
		///		WasteDataReduction.NONE.ToGuiString() // returns "No data reduction"
		///		(WasteDataReduction)"NONE"
		/// </summary>
		public string DataReduction 
		{
			get { return this.dataReduction; } 
			set 
			{
				// Same order as Mode: validate by casting, then store the text and the matching
				// enum.
				WasteDataReduction tmp = (WasteDataReduction)value;
				this.dataReduction = value;
				this.enumDataReduction = (nqWasteDataReduction)tmp;
			} 
		}

		/// <summary>
		/// XmlSerializer omits a value equal to DefaultValue, so this 5 must match the field
		/// initializer; otherwise a file without the element would load a different value.
		/// </summary>
		[DefaultValue(5)]
		public int ActivationCount
		{
			get { return activationCount; }
			// Values pass through AuxMath.LimitValue with bounds 1 and int.MaxValue before being
			// stored.
			set { this.activationCount = AuxMath.LimitValue(value, 1, int.MaxValue); }
		}

		[DefaultValue(50)]
		public int SampleDistance
		{
			get { return sampleDistance; }
			set { this.sampleDistance = AuxMath.LimitValue(value, 1, int.MaxValue); }
		}

		/// <summary>
		/// Both the initial strings and the initial enums come from the same Default instances, so
		/// they agree from the start: "NONE" with wmNone, and "NORMAL" with wdrNormal.
		/// </summary>
		private nqWasteMode enumMode = (nqWasteMode)WasteMode.Default;
		private string mode = (String)WasteMode.Default;
		private nqWasteDataReduction enumDataReduction = (nqWasteDataReduction)WasteDataReduction.Default;
		private string dataReduction = (String)WasteDataReduction.Default;
		private int activationCount = 5;
		private int sampleDistance = 50;
	}
}
