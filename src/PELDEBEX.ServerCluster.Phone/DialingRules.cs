using System;
namespace PELDEBEX.ServerCluster.Phone
{
    /// <summary>
    /// How a number is dialed out from a phone: country, outside line and local area codes.
    /// </summary>
    [Serializable]
    public class DialingRules
    {
        public string CountryCode { get; set; }
        public string OutsideLineDial { get; set; }
        public AreaCodeRule[] AreaCodeRules { get; set; } = new AreaCodeRule[0];

        /// <summary>
        /// How a number in a local area code is dialed.
        /// </summary>
        [Serializable]
        public class AreaCodeRule
        {
            public string AreaCode { get; set; }
            public string DialPrefix { get; set; }
            public bool IncludeAreaCodePrefix { get; set; }
            public string[] OnlyPrefixes { get; set; }
        }
    }
}
