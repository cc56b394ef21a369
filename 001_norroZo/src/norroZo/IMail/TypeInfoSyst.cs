/*
 * Five categories numbered zero to four, each carrying a French label in a Description attribute
 * that reflection can read back.
 */
using System.ComponentModel;

namespace norroZo.IMail
{
	public enum TypeInfoSyst
	{
		[Description("Alertes systèmes")]
		SystemAlerts = 0,
		[Description("Alertes de stock")]
		StockAlerts = 1,
		[Description("Notifications de préparations d'impression")]
		PrepaImp = 2,
		[Description("Gestion des réservations client")]
		ResaClient = 3,
		[Description("Nouvelles commandes Internet")]
		CommandesInternet = 4,
	}
}
