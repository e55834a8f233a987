/*
 * Describes an agent procedure template as a list of AgentProcStep entries, each with an Ordinal,
 * an Active flag, a kind, script info, a prerequisite and an optional run-at setting.
 */
using System.Collections.Generic;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.Services.DataContracts
{
	public class AgentProcedureTmpl
	{
		public AgentProcedureTmpl()
		{
		}

		#region Properties

		public int ID { get; set; }
		
		private string _name;
		public string Name
		{
			get { return _name; }
			// Trims whitespace on assignment, so " Nightly " is stored as "Nightly"; assigning
			// null throws NullReferenceException.
			set { _name = value.Trim(); }
		}

		public bool Enabled { get; set; }

		public List<AgentProcStep> Steps { get; set; }

		#endregion

	}

	public class AgentProcStep
	{
		public int ID { get; set; }

		public int Ordinal { get; set; }

		public bool Active { get; set; }

		public AgentStepKind Kind { get; set; }

		public string ScriptInfo { get; set; }

		public AgentStepPrereq Prereq { get; set; }

		public virtual BravaTia.Shared.Enums.AgentScriptRunAt? RunScriptAt { get; set; }

	}
}
