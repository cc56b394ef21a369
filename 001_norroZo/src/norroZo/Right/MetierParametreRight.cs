using IOLicence;
using RepGestionBase;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace norroZo.Right
{
	/// <summary>
	/// Droits d'un profil, lus dans profil_droit
	/// </summary>
	public class MetierParametreRight
	{
		readonly HashSet<CSTRights> Droits = new HashSet<CSTRights>();

		/// <summary>
		/// Lit les droits du profil
		/// </summary>
		public static MetierParametreRight GetCacheRights(ContexteReplicateur ctx, long no_profil)
		{
			MetierParametreRight r = new MetierParametreRight();
			ctx.SqlForEachAsync("SELECT droit FROM profil_droit WHERE no_profil = {0}", row =>
			{
				r.Droits.Add((CSTRights)row.GetInt64("droit"));
				return Task.CompletedTask;
			}, new List<object>() { no_profil }).GetAwaiter().GetResult();
			return r;
		}

		/// <summary>
		/// Vrai si le profil a au moins l'un de ces droits
		/// </summary>
		public bool ContainsAtLeastOne(CSTRights[] rights)
		{
			return rights.Any(Droits.Contains);
		}
	}
}
