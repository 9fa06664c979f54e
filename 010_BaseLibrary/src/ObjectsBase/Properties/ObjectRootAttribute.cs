using System;

namespace Pelrenia.Objects.Attributes
{
    /// <summary>
    /// Name of the XML root element of a property class
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ObjectRootAttribute : Attribute
    {
        /// <summary>
        /// XML root element name
        /// </summary>
        public string _xmlRoot;
    }
}
