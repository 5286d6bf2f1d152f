using System;

namespace RtfObjects
{
    /// <summary>
    /// How <see cref="RtfBuilder"/> writes its output. None gives the plain, compact form.
    /// </summary>
    [Flags]
    public enum RtfOptions
    {
        None = 0
    }
}
