using System;
namespace PELDEBEX.Client.Phone.Device
{
    /// <summary>
    /// A line (address) of a device.
    /// </summary>
    [Serializable]
    public class Line
    {
        public int AddressId { get; set; }
        public string Name { get; set; }
    }
}
