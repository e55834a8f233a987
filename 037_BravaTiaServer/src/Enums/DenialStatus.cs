/*
 * Denial classifications; FalseDeny aliases FalseDenial (2), and Creation aliases TrueDenial (1).
 */
namespace BravaTia.Server.Enums
{
	public enum DenialStatus
	{
		Unknown,
		TrueDenial,
		FalseDenial,
		Duplicate,
		ServerJumpFalse,
		FalseDeny = FalseDenial,
		Creation = TrueDenial
	};
}
