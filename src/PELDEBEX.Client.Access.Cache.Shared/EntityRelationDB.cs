using System;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.ServerCluster.Common;
namespace PELDEBEX.Client.Access.Cache.Shared
{
    public static class EntityRelationDB
    {
        /// <summary>
        /// The entities related to an entity, from the server.
        /// </summary>
        public static EntityBase[] ListAllEntities(EntityType entityType, int entityId, EntityRelationType relationType)
        {
            return ServerProvider.Server.EntityRelationDB.ListAllEntities(entityType, entityId, relationType);
        }
    }
}
