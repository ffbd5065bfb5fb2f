using System;
namespace PELDEBEX.Client.Phone.Device
{
    /// <summary>
    /// Status of device (on/off).
    /// </summary>
    public enum DeviceStatus
    {
        Unplugged,
        Plugged
    }
}
