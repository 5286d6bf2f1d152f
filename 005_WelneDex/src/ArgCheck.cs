using System;

namespace WelneDex
{
    public static class ArgCheck
    {
        public static T NonNull<T>(T value, string paramName)
        {
            if (value == null)
                throw new ArgumentNullException(paramName);

            return value;
        }
    }
}
