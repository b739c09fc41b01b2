using System;

namespace RALMEDEX.DASLib.Connection
{
    /// <summary>
    /// Thrown when a connection is used while it has no open device, or cannot open one.
    /// </summary>
    public class NotConnectedException : Exception
    {
        public NotConnectedException(string message)
            : base(message)
        {
        }
    }
}
