/*
 * Four status values, zero to three, each tagged with French display text through a Description
 * attribute.
 */
using System.ComponentModel;

namespace norroZo.Core
{
	public enum MetierAppStatus
	{
		[Description("En cours d'association")]
		EnCoursAssociation = 0,
		[Description("Active")]
		Active = 1,
		[Description("Suspendue")]
		Suspendue = 2,
		[Description("Expirée")]
		Expire = 3,
	}
}
