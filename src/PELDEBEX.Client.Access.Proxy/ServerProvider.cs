using System;
namespace PELDEBEX.Client.Access.Proxy
{
    public static class ServerProvider
    {
        /// <summary>
        /// The connection to the server, set by the client when it connects.
        /// </summary>
        public static IClientImpl Server { get; set; }
    }
}
