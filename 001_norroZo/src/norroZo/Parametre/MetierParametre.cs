using RepGestionBase;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace norroZo.Parametre
{
	/// <summary>
	/// Paramètres d'un profil, lus dans profil_parametre
	/// </summary>
	public class MetierParametre
	{
		readonly HashSet<string> Actifs = new HashSet<string>();

		/// <summary>
		/// Lit les paramètres du profil
		/// </summary>
		public static MetierParametre GetCacheParameters(ContexteReplicateur ctx, long no_profil)
		{
			MetierParametre r = new MetierParametre();
			ctx.SqlForEachAsync("SELECT nom FROM profil_parametre WHERE no_profil = {0} AND valeur", row =>
			{
				r.Actifs.Add(row.GetString("nom"));
				return Task.CompletedTask;
			}, new List<object>() { no_profil }).GetAwaiter().GetResult();
			return r;
		}

		/// <summary>
		/// Vrai si le paramètre est actif pour le profil
		/// </summary>
		public bool GetBool(string name)
		{
			return Actifs.Contains(name);
		}
	}
}
