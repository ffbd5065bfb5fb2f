using System;
namespace PELDEBEX.Client.Phone.SIP
{
    /// <summary>
    /// Thrown by the SIP device when it refuses a request (registration refused).
    /// </summary>
    public class SIPApplicationException : Exception
    {
        public SIPApplicationException(string message) : base(message)
        {
        }
    }
}
