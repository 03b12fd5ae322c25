/*
 * Defines an empty marker attribute that can be placed only on properties.
 */
namespace BusinessLayer.Utils
{
    using System;

    [AttributeUsage(AttributeTargets.Property)]
    internal class NotNullableAttribute: Attribute
    {
    }
}
