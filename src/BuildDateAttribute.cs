/*
 * Reads a build timestamp from an assembly-level attribute, parsing its fixed fourteen-digit text
 * when the attribute is created.
 */
using System;
using System.Globalization;
using System.Reflection;

[AttributeUsage(AttributeTargets.Assembly)]
internal class BuildDateAttribute : Attribute
{
    public BuildDateAttribute(string value)
    {
        // Input not matching the pattern makes ParseExact throw a FormatException when the
        // attribute is read.
        this.DateTime = DateTime.ParseExact(value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None);
    }

    public DateTime DateTime { get; }
    public static DateTime GetExecutingBuildDate()
    {
        return BuildDateAttribute.GetBuildDate(Assembly.GetExecutingAssembly());
    }
    public static DateTime GetBuildDate(Assembly assembly)
    {
        BuildDateAttribute customAttribute = assembly.GetCustomAttribute<BuildDateAttribute>();
        // With no attribute, callers get DateTime.MinValue instead of an exception.
        if (customAttribute == null)
            return new DateTime();

        return customAttribute.DateTime;
    }
}
