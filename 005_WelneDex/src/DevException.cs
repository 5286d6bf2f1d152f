using System;

namespace WelneDex
{
    public class DevException : Exception
    {
        public DevException(string message) : base(message)
        {
        }
    }
}
