/*
 * Defines a closed set of image file formats that are reachable by code name, by display name or
 * by number, plus a TypeConverter so property grids and serializers can work with them as strings.
 * Each static instance registers itself in shared lookup tables when it is constructed, and the
 * cast operators resolve against those tables. Unknown names or numbers throw
 * InvalidCastException, but a blank string falls back to Default.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;

namespace TubeBase
{
    /// <summary>
    /// Image file formats component
    /// </summary>
    public class ImageFileFormatConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string);
        /// <summary>
        /// Delegates to the explicit string cast. A non-string value fails the (string) cast, and
        /// null or blank text yields Default.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) => (ImageFileFormat)(string)value;
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) => destinationType == typeof(string);
        /// <summary>
        /// Checks for null before casting, because the string cast operator dereferences its
        /// argument.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) => value == null ? null : (string)(ImageFileFormat)value;
    }

    [TypeConverter(typeof(ImageFileFormatConverter))]
    public sealed class ImageFileFormat
    {     
        private readonly string name;
        private readonly int value;
        private readonly string defaultGUIName;

        private ImageFileFormat(int value, String name, String GUI)
        {
            this.name = name;
            this.value = value;
            this.defaultGUIName = GUI;
            // Registers the instance under its lowercased name, its number and its lowercased
            // display name. Because indexer assignment is used, a duplicate key silently replaces
            // the earlier instance.
            instanceName[name.ToLowerInvariant()] = this;
            instanceValue[value] = this;
            instanceGUI[GUI.ToLowerInvariant()] = this;
            GUINamesList.Add(GUI);        }

        public override string ToString()
        {
            return name;
        }

        public string ToGuiString()
        {
            return defaultGUIName;
        }

        /// <summary>
        /// Static fields initialize in textual order. These tables must stay above the format
        /// instances, or the constructor would write into null collections.
        /// </summary>
        private static readonly List<string> GUINamesList = new List<string>();
        private static string[] GUINamesStrings = null;
        public static string[] GUINames()
        {
            // Built on first call, after all static instances exist, and the same array is
            // returned every time after that.
            if (GUINamesStrings == null)
                GUINamesStrings = GUINamesList.ToArray();
            return GUINamesStrings;
        }

        private static readonly Dictionary<string, ImageFileFormat> instanceName = new Dictionary<string, ImageFileFormat>();
        private static readonly Dictionary<string, ImageFileFormat> instanceGUI = new Dictionary<string, ImageFileFormat>();
        private static readonly Dictionary<Int32, ImageFileFormat> instanceValue = new Dictionary<int, ImageFileFormat>();

        /// <summary>
        /// Cast to C# string type
        /// </summary>
        /// <param name="aFormat"></param>
        public static explicit operator string(ImageFileFormat aFormat)
        {
            return aFormat.name;            
        }

        /// <summary>
        /// Cast from C# string type
        /// </summary>
        /// <param name="str"></param>
        public static explicit operator ImageFileFormat(string str)
        {
            if (string.IsNullOrWhiteSpace(str))
                return ImageFileFormat.Default;

            ImageFileFormat result;
            // Name lookups ignore case. The code name is tried first, then the display name, so
            // "jpg" and "Jpeg image" both give JPEG, while "JPEG" matches neither and throws.
            if (instanceName.TryGetValue(str.ToLowerInvariant(), out result))
                return result;
            if (instanceGUI.TryGetValue(str.ToLowerInvariant(), out result))
                return result;
            throw new InvalidCastException();
        }

        /// <summary>
        /// Cast from C# int type
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static explicit operator ImageFileFormat(int val)
        {
            ImageFileFormat result;
            // Only the registered numbers 0 to 3 resolve. Any other value throws.
            if (instanceValue.TryGetValue(val, out result))
                return result;
            else
                throw new InvalidCastException();
        }

        // Alias values, must be manually kept updated based on current configuration.
        public static readonly ImageFileFormat BMP = new ImageFileFormat(0, "BMP", "Bmp image");
        public static readonly ImageFileFormat JPEG = new ImageFileFormat(1, "JPG", "Jpeg image");
        public static readonly ImageFileFormat PNG = new ImageFileFormat(2, "PNG", "Png image");
        public static readonly ImageFileFormat TIFF = new ImageFileFormat(3, "TIFF", "Tiff image");

        /// <summary>
        /// Must follow JPEG, because a static field that is not yet initialized is still null when
        /// it is read.
        /// </summary>
        public static readonly ImageFileFormat Default = JPEG;
    }

}
