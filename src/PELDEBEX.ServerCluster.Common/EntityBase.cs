using System;
namespace PELDEBEX.ServerCluster.Common
{
    /// <summary>
    /// An entity of the server (contact, company).
    /// </summary>
    [Serializable]
    public class EntityBase
    {
        public int Id { get; set; }
        public EntityType EntityType { get; set; }
        public string Name { get; set; }
    }
}
