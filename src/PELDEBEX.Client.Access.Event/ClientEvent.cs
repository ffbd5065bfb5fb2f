using System;
using PELDEBEX.Client.Framework.Default.Types;
namespace PELDEBEX.Client.Access.Event
{
    /// <summary>
    /// The client's connection to the server.
    /// </summary>
    public class ClientEvent
    {
        private static readonly ClientEvent m_instance = new ClientEvent();

        public static ClientEvent InstanceOf()
        {
            return m_instance;
        }

        /// <summary>
        /// Disconnected until the client connects to the server.
        /// </summary>
        public ConnectionStatus IfConnected { get; set; } = ConnectionStatus.Disconnected;
    }
}
