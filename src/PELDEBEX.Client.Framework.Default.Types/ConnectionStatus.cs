/*
 * Two connection states; ClientEvent starts Disconnected until set to Connected.
 */
using System;
namespace PELDEBEX.Client.Framework.Default.Types
{
    public enum ConnectionStatus
    {
        Disconnected,
        Connected
    }
}
