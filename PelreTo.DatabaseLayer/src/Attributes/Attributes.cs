using System;
using System.Reflection;

namespace PelreTo.DatabaseLayer.Attributes
{
    /// <summary>
    /// This attribute is used to represent a string value
    /// for a value in an enum.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class StringValueAttribute : System.Attribute
    {
        #region Properties

        /// <summary>
        /// Holds the stringvalue for a value in an enum.
        /// </summary>
        public string Value { get; private set; }

        #endregion Properties

        #region Constructor

        /// <summary>
        /// Constructor used to init a StringValue Attribute
        /// </summary>
        /// <param name="value"></param>
        public StringValueAttribute(string value)
        {
            // Held as given; null is stored without a check.
            Value = value;
        }

        #endregion Constructor
    }

    /// <summary>
    /// Static class extension methods.
    /// </summary>
    public static class ContentTypeExtensions
    {
        /// <summary>
        /// Will get the string value for a given enum value, if it has a
        /// StringValue attribute.
        /// </summary>
        /// <param name="value">The enum value to get the attribute information from.</param>
        /// <returns></returns>
        public static string? GetStringValue(this Enum value)
        {
            // Uses System reflection to get the StringValueAttribute for the given value.
            FieldInfo? field = value.GetType().GetField(value.ToString());
            // Resolves the member by its name, so a value with no named member (an undefined
            // number or a flags combination such as "A, B") finds no field and returns null.
            StringValueAttribute[]? attribs = field?.GetCustomAttributes(typeof(StringValueAttribute), false) as StringValueAttribute[];

            if (attribs == null || attribs.Length == 0)
            {
                return null;
            }

            // Only the first attribute counts; inherited attributes are not searched.
            return attribs[0].Value;
        }
    }
}
