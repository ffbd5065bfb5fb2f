/*
 * Gives an entity's display name, read directly from its Name property; a null entity throws.
 */
using System;
using PELDEBEX.ServerCluster.Common;
namespace PELDEBEX.Client.Access.Cache.Shared
{
    public static class CommonDB
    {
        public static string GetEntityName(EntityBase entity)
        {
            return entity.Name;
        }
    }
}
