/*
 * A single relation kind, linking a contact to its company.
 */
using System;
namespace PELDEBEX.ServerCluster.Common
{
    public enum EntityRelationType
    {
        ContactCompany
    }
}
