/*
 * Maps Closure to the statistics closings table: scalar columns for process, workstation, time,
 * reason, document and server, plus references to the closing user and a Family.
 */
using System;
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Domain.TokenFlex;

namespace BravaTia.Server.DAL.Mappings
{
	class ClosureMap : ClassMap<Closure>
	{
        public ClosureMap()
		{
			Table(Tables.JALDEREN_STATISTICS_CLOSINGS);
			LazyLoad();

			///////////////
			//// Identity
			///////////////
			Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_STATISTICS_CLOSINGS_ID");

			///////////////
			//// Simple Properties
			///////////////
			Map(x => x.Workstation, "WORKSTATION");
			Map(x => x.ProcessID, "PROCESS_ID");
			Map(x => x.ProcessName, "PROCESS_NAME");
			Map(x => x.ProductsList, "PRODUCTS_LIST");
			Map(x => x.ClosingTimeUTC, "CLOSING_TIME_UTC");
			Map(x => x.Reason, "REASON");
			Map(x => x.DocumentName, "DOCUMENT");
			Map(x => x.ServerName, "SERVER_NAME");
			// The user is join-fetched with the closing; a USER_ID with no matching row throws,
			// and saving a Closure never saves the user.
			References(x => x.ClosingUser).Column("USER_ID").LazyLoad(Laziness.Proxy).Fetch.Join().NotFound.Exception().Cascade.None();
			// Family stays lazy with default fetch and not-found handling.
			References(x => x.Family).Column("FAMILY_ID").LazyLoad();
		}
	}
}
