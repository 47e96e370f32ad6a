using System;
using System.ComponentModel;
using System.Reflection;

/**
 * Utility for enums 
 */
public class EventCommandUtils
{
    /// <summary>
    /// simple lookup for enums, the normal Enum.toString does not take a specified String value into account
    /// </summary>
    /// <param name="value">enum</param>
    /// <returns></returns>
    public static String StringValueOf(Enum value)
    {
        // Looks up the field that declares this enum member, so its attributes can be read.
        // Combined flag values have no such field.
        FieldInfo fieldInfo = value.GetType().GetField(value.ToString());
        DescriptionAttribute[] attribs = (DescriptionAttribute[])fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false);
        // A Description attribute takes precedence over the member name. For example,
        // NOTIFICATION_UNREADCOUNT maps to "notification.unreadcount".
        return attribs.Length > 0 ? attribs[0].Description : value.ToString();
    }
    /// <summary>
    /// simple lookup for enums, the normal Enum.parse does not take a specified String value into account
    /// </summary>
    /// <param name="enumType"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public static object EnumValueOf(Type enumType, string value)
    {
        // This is a linear scan over all members. The first member whose description or name
        // matches exactly (case-sensitive) wins.
        string[] names = Enum.GetNames(enumType);
        foreach (string name in names)
        {
            if (StringValueOf((Enum)Enum.Parse(enumType, name)).Equals(value))
            {
                return Enum.Parse(enumType, name);
            }
        }

        // Unmatched strings throw. JSONEvent.GetCommand catches this and maps the value to
        // UNKNOWN.
        throw new ArgumentException("The string " + value + " is not a value or a description of the enum " + enumType.Name);
    }
}
