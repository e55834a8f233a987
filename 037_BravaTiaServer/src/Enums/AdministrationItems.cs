/*
 * Items 0 to 6 are numbered implicitly, then CleanupManager is fixed at 8, so no item has 7 and
 * later items continue from 9.
 */
namespace BravaTia.Server.Enums
{
	public enum AdministrationItems
	{
		ActiveAgent,
		WorkingHours,
		AgentPolicy,
		ShowHideFeatures,
		ProductsPackages,
		ProcessFeatures,
		Projects,
		CleanupManager = 8, // Must be synchronized with Client.FormsMain.RefreshAdminTree
		SyncDefinitions,
		Entities,
		Relations,
		Roles,
		BravaTiaLicensing,
		FileFetching,
		EmailSmsSetting,
		AlertsManagement,
		SystemSettings,
		UnmanagedProcess,
		OptionFileSettings,
		RouterManagement,
		AgentProcedureTemplates,
		CheckoutPolicy,
		BravaTiaLicenseManager,
		Denials,
		Tokens,
		Security
	}
}
