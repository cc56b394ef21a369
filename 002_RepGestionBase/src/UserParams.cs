/*
 * Every row of user_params is loaded into memory when the object is built, reads are served from
 * that copy, and SetValue records which names changed so Sauvegarde upserts just those. Each
 * context builds this once, on first use of ContexteReplicateur.UserParams. Values saved through
 * another context are seen only by a context created afterwards.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RepGestionBase
{
    /// <summary>
    /// The service's settings, saved in user_params.
    /// </summary>
    public class UserParams
    {
        readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        readonly HashSet<string> Changed = new HashSet<string>();

        public UserParams(ContexteReplicateur ctx)
        {
            ctx.SqlForEachAsync("SELECT nom, valeur FROM user_params", row =>
            {
                // A later row with the same nom overwrites an earlier one, and a NULL valeur is
                // stored as null.
                Values[row.GetString("nom")] = row.GetString("valeur");
                return Task.CompletedTask;
            }, new List<object>()).GetAwaiter().GetResult();
        }

        /// <summary>
        /// "" when the setting is unset.
        /// </summary>
        public string GetString(string name)
        {
            // A setting stored with a NULL valeur is present, so it returns null, not "".
            return Values.TryGetValue(name, out string value) ? value : "";
        }

        public void SetValue(string name, string value)
        {
            Values[name] = value;
            // Changed is a set, so setting one name twice writes it once, with its last value.
            Changed.Add(name);
        }

        /// <summary>
        /// Writes the settings changed since they were read or last saved.
        /// </summary>
        public void Sauvegarde(ContexteReplicateur ctx)
        {
            // Each name is upserted by its own blocking query and connection. If one fails, the
            // exception escapes before Clear, so every name stays pending, including names already
            // written.
            foreach (string name in Changed)
                ctx.SqlForEachAsync("INSERT INTO user_params (nom, valeur) VALUES ({0}, {1}) ON CONFLICT (nom) DO UPDATE SET valeur = EXCLUDED.valeur",
                    row => Task.CompletedTask, new List<object>() { name, Values[name] }).GetAwaiter().GetResult();
            Changed.Clear();
        }
    }
}
