using System;

namespace Fluency.BaseUtility
{
    /// <summary>
    /// Marks a property, field, parameter or return value that may hold null.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class NullAllowedAttribute : Attribute
    {
    }
}
