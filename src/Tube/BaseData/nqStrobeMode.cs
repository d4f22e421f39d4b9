/*
 * Defines a fixed set of strobe modes as single shared instances that can be looked up by name,
 * GUI text or integer value, each carrying a shutter-mode number. The constructor registers each
 * instance in static lookup tables, and the explicit string and int casts read those tables. The
 * type converter sends its string conversion through the same casts, so TypeConverter users see
 * the mode's name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;

namespace TubeBase {
	public class nqStrobeModeConverter : TypeConverter {
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) {
			return sourceType == typeof(string);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) {
			return (nqStrobeMode)(string)value;
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) {
			return destinationType == typeof(string);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) {
			if (value != null)
				return (string)((nqStrobeMode)value);

			return null;
		}
	}

	[TypeConverter(typeof(nqStrobeModeConverter))]
	public sealed class nqStrobeMode {
		private static List<string> GUINamesList = new List<string>();
		private static string[] GUINamesStrings = null;

		/// <summary>
		/// The lookup tables and GUINamesList are declared above Classic and Expert because static
		/// fields initialize in text order, and the constructor writes into them, so they must
		/// exist first.
		/// </summary>
		private static readonly Dictionary<string, nqStrobeMode> instanceName = new Dictionary<string, nqStrobeMode>();
		private static readonly Dictionary<string, nqStrobeMode> instanceGUI = new Dictionary<string, nqStrobeMode>();
		private static readonly Dictionary<int, nqStrobeMode> instanceValue = new Dictionary<int, nqStrobeMode>();

		public static readonly nqStrobeMode Classic = new nqStrobeMode(0, "Classic", "Classic mode", 2u);
		public static readonly nqStrobeMode Expert = new nqStrobeMode(1, "Expert", "Expert mode", 64u);
		/// <summary>
		/// Default is an alias for Classic, not a separate instance, so it adds nothing to the
		/// lookup tables or the GUI list.
		/// </summary>
		public static readonly nqStrobeMode Default = nqStrobeMode.Classic;

		private readonly string name;
		private readonly int value;
		private readonly string defaultGUIName;
		private readonly uint shutterMode;

		private nqStrobeMode(int value, string name, string GUI, uint ShutterMode) {
			this.name = name;
			this.value = value;
			this.defaultGUIName = GUI;
			this.shutterMode = ShutterMode;

			// Keys are lowercased with the invariant culture so the string cast matches regardless
			// of case.
			nqStrobeMode.instanceName[name.ToLowerInvariant()] = this;
			nqStrobeMode.instanceValue[value] = this;
			nqStrobeMode.instanceGUI[GUI.ToLowerInvariant()] = this;
			nqStrobeMode.GUINamesList.Add(GUI);
		}

		public override string ToString() {
			return name;
		}

		public string ToGuiString() {
			return defaultGUIName;
		}

		public static string[] GUINames() {
			// The array is built once, on first call, from the modes constructed so far, in
			// declaration order: Classic, then Expert.
			if (nqStrobeMode.GUINamesStrings == null) {
				nqStrobeMode.GUINamesStrings = nqStrobeMode.GUINamesList.ToArray();
			}

			return nqStrobeMode.GUINamesStrings;
		}

		public static explicit operator string(nqStrobeMode nqStrobeMode) {
			return nqStrobeMode.name;
		}

		public static explicit operator nqStrobeMode(string str) {
			// Blank or null text falls back to Default. Otherwise the internal name is tried
			// before the GUI text, so both "expert" and "Expert mode" give Expert, and anything
			// else throws.
			if (string.IsNullOrWhiteSpace(str))
				return nqStrobeMode.Default;

			nqStrobeMode ret;

			if (nqStrobeMode.instanceName.TryGetValue(str.ToLowerInvariant(), out ret))
				return ret;

			if (nqStrobeMode.instanceGUI.TryGetValue(str.ToLowerInvariant(), out ret))
				return ret;
			
			throw new InvalidCastException();
		}

		public static explicit operator nqStrobeMode(int val) {
			nqStrobeMode ret;

			if (nqStrobeMode.instanceValue.TryGetValue(val, out ret))
				return ret;

			throw new InvalidCastException();
		}

		[XmlIgnore]
		public uint ShutterMode {
			get { return this.shutterMode; }
		}
	}
}
