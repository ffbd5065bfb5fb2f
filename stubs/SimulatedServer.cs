// Stand-in for the PELDEBEX server, which can't be had here: an in-memory store of entities, their phone numbers
// and their relations, answering the client's look-ups (IClientImpl, IPhoneNumberDB, IEntityRelationDB).
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.Library.CommonLibrary;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Property;

namespace PELDEBEX.Client.Access.Proxy
{
    /// <summary>
    /// A simulated PELDEBEX server.
    /// </summary>
    public class SimulatedServer : IClientImpl, IPhoneNumberDB, IEntityRelationDB
    {
        private readonly List<Tuple<EntityBase, PhoneNumber>> m_numbers = new List<Tuple<EntityBase, PhoneNumber>>();
        private readonly List<Tuple<EntityBase, EntityBase, EntityRelationType>> m_relations =
            new List<Tuple<EntityBase, EntityBase, EntityRelationType>>();

        public IPhoneNumberDB PhoneNumberDB { get { return this; } }
        public IEntityRelationDB EntityRelationDB { get { return this; } }

        public void Add(EntityBase entity, PhoneNumber number)
        {
            m_numbers.Add(Tuple.Create(entity, number));
        }

        public void Relate(EntityBase entity, EntityBase other, EntityRelationType type)
        {
            m_relations.Add(Tuple.Create(entity, other, type));
        }

        /// <summary>
        /// The entities with a number of the same area code and local number digits (and country code where both have one).
        /// </summary>
        public IList<EntityBase> FindCallers(int userId, PhoneNumber number)
        {
            return m_numbers.Where(n => Digits(n.Item2) == Digits(number) &&
                                        (string.IsNullOrEmpty(n.Item2.CountryCode) ||
                                         string.IsNullOrEmpty(number.CountryCode) ||
                                         n.Item2.CountryCode == number.CountryCode))
                            .Select(n => n.Item1).Distinct().ToList();
        }

        /// <summary>
        /// The entities related to an entity by a relation, either way round.
        /// </summary>
        public EntityBase[] ListAllEntities(EntityType entityType, int entityId, EntityRelationType relationType)
        {
            Func<EntityBase, bool> isAsked = e => e.EntityType == entityType && e.Id == entityId;
            return m_relations.Where(r => r.Item3 == relationType && (isAsked(r.Item1) || isAsked(r.Item2)))
                              .Select(r => isAsked(r.Item1) ? r.Item2 : r.Item1).ToArray();
        }

        private static string Digits(PhoneNumber number)
        {
            return Format.GetNumericalString(number.AreaCode + number.LocalNumber);
        }
    }
}
