/*
 * Holds a phone number split into country code, area code, local number and extension, plus a name
 * and a mobile flag, all fixed at construction because the properties have no setters.
 */
using System;
namespace PELDEBEX.ServerCluster.Property
{
    /// <summary>
    /// A phone number in its parts.
    /// </summary>
    [Serializable]
    public class PhoneNumber
    {
        /// <summary>
        /// Mind the order: extension comes before localNumber.
        /// </summary>
        public PhoneNumber(string countryCode, string areaCode, string extension, string localNumber, string name,
                           bool ifMobile)
        {
            CountryCode = countryCode;
            AreaCode = areaCode;
            Extension = extension;
            LocalNumber = localNumber;
            Name = name;
            IfMobile = ifMobile;
        }

        public string CountryCode { get; }
        public string AreaCode { get; }
        public string Extension { get; }
        public string LocalNumber { get; }
        public string Name { get; }
        public bool IfMobile { get; }
    }
}
