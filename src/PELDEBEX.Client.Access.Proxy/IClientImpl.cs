using System;
using System.Collections.Generic;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Property;
namespace PELDEBEX.Client.Access.Proxy
{
    /// <summary>
    /// The server, as the client reaches it.
    /// </summary>
    public interface IClientImpl
    {
        IPhoneNumberDB PhoneNumberDB { get; }
        IEntityRelationDB EntityRelationDB { get; }
    }

    public interface IPhoneNumberDB
    {
        /// <summary>
        /// The entities that have that number.
        /// </summary>
        IList<EntityBase> FindCallers(int userId, PhoneNumber number);
    }

    public interface IEntityRelationDB
    {
        EntityBase[] ListAllEntities(EntityType entityType, int entityId, EntityRelationType relationType);
    }
}
