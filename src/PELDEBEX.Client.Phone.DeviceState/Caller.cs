/*
 * Holds one party's details for the phone device state: a name, a number with separate country,
 * area, local and extension parts, blocked and out-of-area flags, and two EntityBase links with
 * their names. Every property is a plain get/set over its own field, so nothing keeps Number in
 * step with its parts or EntityName with Entity, and callers must set related values together.
 */
using System;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Phone.DeviceState
{
    /// <summary>
    /// Runtime serialization copies the private fields, so any EntityBase held in entity or company
    /// must itself be serializable or serialization fails.
    /// </summary>
    [Serializable]
    public class Caller : CloneableItem<Caller>
    {
        private string name;
        private string number;
        /// <summary>
        /// Defaults to false, as does ifOutOfArea, until a setter changes it.
        /// </summary>
        private bool ifBlocked;
        private bool ifOutOfArea;
        private string countryCode;
        private string areaCode;
        private string localNumber;
        private string extension;
        /// <summary>
        /// Independent of entityName, which can stay set while this is null.
        /// </summary>
        private EntityBase entity;
        private EntityBase company;
        private string entityName;
        private string companyName;

        #region property
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Number
        {
            get { return number; }
            set { number = value; }
        }

        public bool IfBlocked
        {
            get { return ifBlocked; }
            set { ifBlocked = value; }
        }

        public bool IfOutOfArea
        {
            get { return ifOutOfArea; }
            set { ifOutOfArea = value; }
        }

        public string CountryCode
        {
            get { return countryCode; }
            set { countryCode = value; }
        }

        public string AreaCode
        {
            get { return areaCode; }
            set { areaCode = value; }
        }

        public string LocalNumber
        {
            get { return localNumber; }
            set { localNumber = value; }
        }

        public string Extension
        {
            get { return extension; }
            set { extension = value; }
        }

        public EntityBase Entity
        {
            get { return entity; }
            set { entity = value; }
        }

        public EntityBase Company
        {
            get { return company; }
            set { company = value; }
        }

        public string EntityName
        {
            get { return entityName; }
            set { entityName = value; }
        }

        public string CompanyName
        {
            get { return companyName; }
            set { companyName = value; }
        }
        #endregion
    }
}
