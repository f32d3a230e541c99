/*
 * Lists audit outcomes in order, from passing an item to deleting it.
 */
namespace Dalrarel.Tools.EPolice
{
	enum AuditAction {
		Pass,
		Suspicious,
		Warnning,
		Block,
		Delete
	}
}
