/*
 * Maps Entity rows of the ACL entities-to-resources table: an entity type, an IS_ALLOWED flag and
 * RESOURCE_ID as a plain value, not a reference; the ID column is ENTITY_ID.
 */
using System;
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	class EntityMap : ClassMap<Entity>
	{
		public EntityMap()
		{
			Table(Tables.ACL_ENTITIES_TO_RESOURCES);
			LazyLoad();

			///////////////
			//// Identity
			///////////////
			Id(x => x.ID).GeneratedBy.Native("GEN_entities_to_resources_ID").Column("ENTITY_ID");

			///////////////
			//// Simple Properties
			///////////////
			Map(x => x.Type, "ENTITY_TYPE");
			Map(x => x.IsAllowed, "IS_ALLOWED");
			Map(x => x.ResourceId, "RESOURCE_ID");
		}
	}
}
