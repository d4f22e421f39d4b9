// Stand-in for the maker's TubeStorage assembly: CustomXmlCodec, the member-by-member XML form shared by the serializer and deserializer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace TubeStorage.Xml
{
    /// Public read/write properties and fields become child elements; simple values (primitives, strings, enums and
    /// types whose TypeConverter round-trips a string) become text; dictionaries become Entry/Key/Value, lists Item;
    /// get-only properties and readonly fields holding objects or collections are filled in place. [XmlIgnore] members are skipped.
    internal static class CustomXmlCodec
    {
        internal const string VersionAttribute = "Version";
        internal const string AppVersionAttribute = "AppVersion";
        private const string TypeAttribute = "Type";
        private const string NullAttribute = "Null";
        private const BindingFlags MemberFlags = BindingFlags.Instance | BindingFlags.Public;

        internal static Type TypeOf(XElement aElement, Type aDeclaredType)
        {
            XAttribute typeAttribute = aElement.Attribute(TypeAttribute);
            return typeAttribute == null ? aDeclaredType : Type.GetType(typeAttribute.Value, true);
        }

        internal static object CreateInstance(Type aType)
        {
            if (aType.IsValueType || aType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                return Activator.CreateInstance(aType, true);
            }
            return FormatterServices.GetUninitializedObject(aType);
        }

        internal static void WriteObject(XElement aElement, object aObject)
        {
            WriteContent(aElement, aObject, new HashSet<object>(ReferenceComparer.Instance));
        }

        internal static void ReadObject(XElement aElement, object aObject)
        {
            ReadMembers(aElement, aObject);
        }

        private static bool IsSimple(Type aType)
        {
            Type type = Nullable.GetUnderlyingType(aType) ?? aType;
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
                || type == typeof(TimeSpan) || type == typeof(Guid))
            {
                return true;
            }
            if (typeof(IEnumerable).IsAssignableFrom(type) || type == typeof(object))
            {
                return false;
            }
            TypeConverter converter = TypeDescriptor.GetConverter(type);
            return converter.GetType() != typeof(TypeConverter) && converter.GetType() != typeof(ExpandableObjectConverter)
                && converter.CanConvertTo(typeof(string)) && converter.CanConvertFrom(typeof(string));
        }

        private static string ToText(object aValue)
        {
            Type type = aValue.GetType();
            if (type == typeof(string))
            {
                return (string)aValue;
            }
            if (type == typeof(DateTime))
            {
                return ((DateTime)aValue).ToString("o", CultureInfo.InvariantCulture);
            }
            if (type.IsPrimitive || type.IsEnum || type == typeof(decimal) || type == typeof(TimeSpan) || type == typeof(Guid))
            {
                return type == typeof(double) ? ((double)aValue).ToString("R", CultureInfo.InvariantCulture)
                    : type == typeof(float) ? ((float)aValue).ToString("R", CultureInfo.InvariantCulture)
                    : System.Convert.ToString(aValue, CultureInfo.InvariantCulture);
            }
            return TypeDescriptor.GetConverter(type).ConvertToInvariantString(aValue);
        }

        private static object FromText(string aText, Type aType)
        {
            Type type = Nullable.GetUnderlyingType(aType) ?? aType;
            if (type == typeof(string))
            {
                return aText;
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, aText);
            }
            if (type == typeof(DateTime))
            {
                return DateTime.Parse(aText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            if (type == typeof(TimeSpan))
            {
                return TimeSpan.Parse(aText, CultureInfo.InvariantCulture);
            }
            if (type == typeof(Guid))
            {
                return Guid.Parse(aText);
            }
            if (type.IsPrimitive || type == typeof(decimal))
            {
                return System.Convert.ChangeType(aText, type, CultureInfo.InvariantCulture);
            }
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(aText);
        }

        private static void WriteValue(XElement aElement, Type aDeclaredType, object aValue, HashSet<object> aOnPath)
        {
            if (aValue == null)
            {
                aElement.SetAttributeValue(NullAttribute, "true");
                return;
            }
            Type type = aValue.GetType();
            if (IsSimple(type))
            {
                aElement.Value = ToText(aValue);
                return;
            }
            if (type != aDeclaredType && type != Nullable.GetUnderlyingType(aDeclaredType))
            {
                aElement.SetAttributeValue(TypeAttribute, type.AssemblyQualifiedName);
            }
            WriteContent(aElement, aValue, aOnPath);
        }

        private static void WriteContent(XElement aElement, object aValue, HashSet<object> aOnPath)
        {
            if (!aValue.GetType().IsValueType && !aOnPath.Add(aValue))
            {
                return;
            }
            if (aValue is IDictionary dictionary)
            {
                Type[] kv = GenericArguments(aValue.GetType(), typeof(IDictionary<,>)) ?? new[] { typeof(object), typeof(object) };
                foreach (DictionaryEntry entry in dictionary)
                {
                    XElement key = new XElement("Key");
                    XElement value = new XElement("Value");
                    WriteValue(key, kv[0], entry.Key, aOnPath);
                    WriteValue(value, kv[1], entry.Value, aOnPath);
                    aElement.Add(new XElement("Entry", key, value));
                }
            }
            else if (aValue is IEnumerable enumerable && !(aValue is string))
            {
                Type itemType = ItemType(aValue.GetType());
                foreach (object item in enumerable)
                {
                    XElement element = new XElement("Item");
                    WriteValue(element, itemType, item, aOnPath);
                    aElement.Add(element);
                }
            }
            else
            {
                foreach (PropertyInfo property in aValue.GetType().GetProperties(MemberFlags))
                {
                    if (!IsSerialized(property))
                    {
                        continue;
                    }
                    object value;
                    try
                    {
                        value = property.GetValue(aValue);
                    }
                    catch (TargetInvocationException)
                    {
                        continue;
                    }
                    if (property.GetSetMethod() == null && value == null)
                    {
                        continue;
                    }
                    XElement element = new XElement(property.Name);
                    WriteValue(element, property.PropertyType, value, aOnPath);
                    aElement.Add(element);
                }
                foreach (FieldInfo field in aValue.GetType().GetFields(MemberFlags))
                {
                    if (IsSerialized(field, aValue))
                    {
                        XElement element = new XElement(field.Name);
                        WriteValue(element, field.FieldType, field.GetValue(aValue), aOnPath);
                        aElement.Add(element);
                    }
                }
            }
            aOnPath.Remove(aValue);
        }

        private static bool IsSerialized(FieldInfo aField, object aOwner)
        {
            if (aField.IsLiteral || aField.IsDefined(typeof(XmlIgnoreAttribute), true))
            {
                return false;
            }
            // readonly fields are kept only when they hold an object or a collection that can be filled in place
            return !aField.IsInitOnly || (!aField.FieldType.IsValueType && !IsSimple(aField.FieldType) && aField.GetValue(aOwner) != null);
        }

        private static bool IsSerialized(PropertyInfo aProperty)
        {
            if (aProperty.IsDefined(typeof(XmlIgnoreAttribute), true))
            {
                return false;
            }
            try
            {
                if (aProperty.GetIndexParameters().Length > 0 || aProperty.GetGetMethod() == null)
                {
                    return false;
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                return false;   // a property of a type whose assembly this machine lacks (WPF under Mono) cannot be written here
            }
            // get-only members are kept only when they hold an object or a collection that can be filled in place
            return aProperty.GetSetMethod() != null || (!aProperty.PropertyType.IsValueType && !IsSimple(aProperty.PropertyType));
        }

        private static object ReadValue(XElement aElement, Type aDeclaredType, object aCurrent)
        {
            if (aElement.Attribute(NullAttribute) != null)
            {
                return null;
            }
            Type type = TypeOf(aElement, aDeclaredType);
            if (IsSimple(type))
            {
                return FromText(aElement.Value, type);
            }
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsArray)
            {
                Type itemType = type.GetElementType();
                List<object> items = aElement.Elements("Item").Select(e => ReadValue(e, itemType, null)).ToList();
                Array array = Array.CreateInstance(itemType, items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    array.SetValue(items[i], i);
                }
                return array;
            }
            object obj = aCurrent != null && aCurrent.GetType() == type ? aCurrent : CreateInstance(type);
            ReadInto(aElement, obj);
            return obj;
        }

        private static void ReadInto(XElement aElement, object aObject)
        {
            if (aObject is IDictionary dictionary)
            {
                Type[] kv = GenericArguments(aObject.GetType(), typeof(IDictionary<,>)) ?? new[] { typeof(object), typeof(object) };
                dictionary.Clear();
                foreach (XElement entry in aElement.Elements("Entry"))
                {
                    dictionary.Add(ReadValue(entry.Element("Key"), kv[0], null), ReadValue(entry.Element("Value"), kv[1], null));
                }
            }
            else if (aObject is IList list)
            {
                Type itemType = ItemType(aObject.GetType());
                list.Clear();
                foreach (XElement item in aElement.Elements("Item"))
                {
                    list.Add(ReadValue(item, itemType, null));
                }
            }
            else
            {
                ReadMembers(aElement, aObject);
            }
        }

        private static void ReadMembers(XElement aElement, object aObject)
        {
            ICustomDeserializable custom = aObject as ICustomDeserializable;
            if (custom != null)
            {
                custom.IsDeserializing = true;
            }
            try
            {
                Type type = aObject.GetType();
                foreach (XElement element in aElement.Elements())
                {
                    PropertyInfo property = type.GetProperty(element.Name.LocalName, MemberFlags);
                    if (property != null && IsSerialized(property))
                    {
                        object current = property.GetValue(aObject);
                        if (property.GetSetMethod() != null)
                        {
                            property.SetValue(aObject, ReadValue(element, property.PropertyType, current));
                        }
                        else if (current != null)
                        {
                            ReadInto(element, current);
                        }
                        continue;
                    }
                    FieldInfo field = type.GetField(element.Name.LocalName, MemberFlags);
                    if (field != null && IsSerialized(field, aObject))
                    {
                        if (field.IsInitOnly)
                        {
                            ReadInto(element, field.GetValue(aObject));
                        }
                        else
                        {
                            field.SetValue(aObject, ReadValue(element, field.FieldType, field.GetValue(aObject)));
                        }
                    }
                }
            }
            finally
            {
                if (custom != null)
                {
                    custom.IsDeserializing = false;
                }
            }
        }

        private static Type[] GenericArguments(Type aType, Type aGenericInterface)
        {
            Type match = aType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == aGenericInterface);
            return match?.GetGenericArguments();
        }

        private static Type ItemType(Type aType)
        {
            if (aType.IsArray)
            {
                return aType.GetElementType();
            }
            return GenericArguments(aType, typeof(IEnumerable<>))?[0] ?? typeof(object);
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();

            public new bool Equals(object aX, object aY) => ReferenceEquals(aX, aY);

            public int GetHashCode(object aObject) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(aObject);
        }
    }
}
