/*
 * Kinds of server entity: an individual contact or a company.
 */
using System;
namespace PELDEBEX.ServerCluster.Common
{
    public enum EntityType
    {
        Contact,
        Company
    }
}
