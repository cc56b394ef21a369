using Newtonsoft.Json;
using RepGestionBase;
using System;
using System.Text;
using System.Threading.Tasks;
using TemplateObjet.API;
using WebPush;
using System.Collections.Generic;
using System.Linq;
using LoadResources;
using IOLicence;
using norroZo.Right;
using norroZo.Parametre;

namespace norroZo.Core
{
	/// <summary>
	/// Objet gérant les requêtes de notification web
	/// </summary>
	public class WebPushNotification
	{
		/// <summary>
		/// Description des clés VAPID, je gère donc main les maintenir pour la signature
		/// </summary>
		public class VAPIDKeys
		{
			/// <summary>
			/// Clé publique (pour le client)
			/// </summary>
			public string Public { get; set; }
			/// <summary>
			/// Clé privée (pour le serveur)
			/// </summary>
			public string Private { get; set; }

			/// <summary>
			/// Depuis une valeur encodée
			/// </summary>
			/// <param name="txt"></param>
			/// <returns></returns>
			public static VAPIDKeys FromString(string txt)
			{
				// Null and the empty string both mean nothing is stored, so the caller gets null
				// rather than a deserialization error.
				if (txt == null || txt == "")
					return null;

				// Stored form is Base64 of UTF-8 JSON, the reverse of ToString; text that is not
				// valid Base64 throws FormatException.
				return JsonConvert.DeserializeObject<VAPIDKeys>(
					Encoding.UTF8.GetString(Convert.FromBase64String(txt))
				);
			}
			/// <summary>
			/// Mettre en chaîne de caractère, pour enregistrer ces infos
			/// </summary>
			/// <returns></returns>
			public override string ToString()
			{
				// Same encoding GetVAPIDKeys writes into the "VapidKeys" setting, so either side
				// can read what the other wrote.
				return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this)));
			}
		}
		/// <summary>
		/// Process-wide cache shared by all contexts; once set it is never cleared, so a changed
		/// "VapidKeys" setting is not seen until restart.
		/// </summary>
		static VAPIDKeys _VAPIDKeysCache = null;
		/// <summary>
		/// Récupère les clés communes pour la génération de clés VAPID
		/// </summary>
		/// <param name="ctx"></param>
		/// <returns></returns>
		public static VAPIDKeys GetVAPIDKeys(ContexteReplicateur ctx)
		{
			// Read without the lock first so the common cached case costs no locking.
			VAPIDKeys r = _VAPIDKeysCache;

			// Only the TLR daemon may load or create keys; elsewhere a cold cache returns null and
			// SendAsync logs a warning instead of sending.
			if (r == null && ctx.Daemon.IsTLR)
			{
				// Locking on the daemon keeps two threads from each generating and saving a
				// different key pair.
				lock (ctx.Daemon)
				{
					// The cache is not re-checked inside the lock, so a second waiting thread
					// reloads the saved keys from the setting rather than generating new ones.
					if (ctx.UserParams.GetString("VapidKeys") != "")
						r = JsonConvert.DeserializeObject<VAPIDKeys>(
							Encoding.UTF8.GetString(Convert.FromBase64String(ctx.UserParams.GetString("VapidKeys")))
						);

					// Covers both an empty setting and a stored value that deserializes to null.
					if (r == null)
					{
						// Keys are generated once and then persisted; regenerating would change
						// the public key that existing browser subscriptions were made with.
						VapidDetails v = VapidHelper.GenerateVapidKeys();
						r = new VAPIDKeys()
						{
							Public = v.PublicKey,
							Private = v.PrivateKey
						};
						ctx.UserParams.SetValue("VapidKeys", Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(r))));
						// Saved before the cache is filled, so a failed save throws and leaves the
						// cache empty.
						ctx.UserParams.Sauvegarde(ctx);
					}
					_VAPIDKeysCache = r;
				}
			}
			return r;
		}

		/// <summary>
		/// Property names are lower camel case because they are serialized as is into the browser
		/// notification payload.
		/// </summary>
		class NotificationObject
		{
			public class Operation
			{
				/// <summary>
				/// Default click action; the url is replaced by the constructors, WithURL or
				/// WithAction.
				/// </summary>
				public string operation { get; set; } = "navigateLastFocusedOrOpen";
				public string url { get; set; } = "/home/#";
			}
			public class Data
			{
				/// <summary>
				/// The "default" entry must exist: the constructor and WithURL index it directly
				/// and would throw KeyNotFoundException without it.
				/// </summary>
				public Dictionary<string, Operation> onActionClick { get; set; } = new Dictionary<string, Operation>()
				{
					{
						"default", new Operation()
					}
				};
			}
			public bool requireInteraction { get; set; }
			public bool silent { get; set; }
			public bool renotify { get; set; }
			public string title { get; set; } = "Polaris";
			public string icon { get; set; } = "/favicon.ico";
			public string lang { get; set; } = "fr";
			public string tag { get; set; }
			public string body { get; set; } = "";
			/// <summary>
			/// Default pattern in milliseconds: vibrate 200, pause 100, vibrate 200.
			/// </summary>
			public int[] vibrate { get; set; } = new[] { 200, 100, 200 };

			public class Action
			{
				public string action { get; set; }
				public string title { get; set; }
			}
			public List<Action> actions { get; set; }

			public Data data { get; set; } = new Data();
		}

		public WebPushNotification()
		{
		}

		/// <summary>
		/// Construction d'une notification PUSH, une fois construite on peut la diffuser avec Send
		/// </summary>
		/// <param name="destinationAppIds"></param>
		/// <param name="message"></param>
		/// <param name="args"></param>
		public WebPushNotification(IList<string> destinationAppIds, string message, object[] args)
		{
			// Copied so later changes to the caller's list do not change the recipients.
			Apps = destinationAppIds != null ? new List<string>(destinationAppIds) : null;
			Notification = new NotificationObject();
			Message = message;
			Args = args;

			// On définit le default seulement si il n'y a qu'une seule application sélectionnée
			if (destinationAppIds != null && destinationAppIds.Count == 1)
				Notification.data.onActionClick["default"].url = "/#/" + destinationAppIds[0] + "/";
		}
		/// <summary>
		/// A single id yields a one-item list, so the default click url becomes "/#/" + id + "/".
		/// </summary>
		public WebPushNotification(string destinationAppId, string message, object[] args)
			: this(new[] { destinationAppId }, message, args)
		{
		}

		/// <summary>
		/// Construction d'une notification PUSH, une fois construite on peut la diffuser avec Send
		/// </summary>
		/// <param name="message"></param>
		/// <param name="args"></param>
		public WebPushNotification(string message, object[] args)
			: this((IList<string>)null, message, args)
		{
		}

		List<string> Apps { get; set; }
		string Message { get; set; }
		object[] Args { get; set; }
		NotificationObject Notification { get; set; }

		/// <summary>
		/// Définit le titre affiché de la notification
		/// </summary>
		/// <param name="title"></param>
		/// <returns></returns>
		public WebPushNotification WithTitle(string title)
		{
			this.Notification.title = title;
			return this;
		}

		/// <summary>
		/// Définit une balise pour représenter la notification
		/// </summary>
		/// <param name="tag"></param>
		/// <returns></returns>
		public WebPushNotification WithTag(string tag)
		{
			this.Notification.tag = tag;
			return this;
		}

		/// <summary>
		/// Définit l'icône à afficher (depuis une URL)
		/// </summary>
		/// <param name="icon"></param>
		/// <returns></returns>
		public WebPushNotification WithIcon(string icon)
		{
			this.Notification.icon = icon;
			return this;
		}

		/// <summary>
		/// Définit un motif de vibration pour les appareils compatibles
		/// </summary>
		/// <param name="vibrateTones"></param>
		/// <returns></returns>
		public WebPushNotification WithCustomVibrate(int[] vibrateTones)
		{
			this.Notification.vibrate = vibrateTones;
			return this;
		}

		/// <summary>
		/// Activer si la notification doit vibrer si un élément est déjà dans les notifications (ex: chat), false par défaut
		/// </summary>
		/// <param name="renotify"></param>
		/// <returns></returns>
		public WebPushNotification Renotify(bool renotify = true)
		{
			this.Notification.renotify = renotify;
			return this;
		}

		/// <summary>
		/// Passe la notification en mode silencieux, pas de vibration / son
		/// </summary>
		/// <param name="silent"></param>
		/// <returns></returns>
		public WebPushNotification Silent(bool silent = true)
		{
			this.Notification.silent = silent;
			return this;
		}

		/// <summary>
		/// Force l'utilisateur à interragir avec la notification
		/// </summary>
		/// <param name="require"></param>
		/// <returns></returns>
		public WebPushNotification RequireInteraction(bool require = true)
		{
			this.Notification.requireInteraction = require;
			return this;
		}

		/// <summary>
		/// Ajoute une action dans la notification
		/// </summary>
		/// <param name="title"></param>
		/// <param name="url"></param>
		/// <returns></returns>
		public WebPushNotification WithAction(string title, string url)
		{
			if (Notification.actions == null)
				Notification.actions = new List<NotificationObject.Action>();

			NotificationObject.Action a = new NotificationObject.Action()
			{
				action = "action" + (Notification.actions.Count + 1).ToString(),
				title = title
			};
			Notification.actions.Add(a);
			// Dictionary.Add is used, so a key already present in onActionClick throws
			// ArgumentException.
			Notification.data.onActionClick.Add(a.action, new NotificationObject.Operation()
			{
				url = "/#" + url
			});
			return this;
		}

		/// <summary>
		/// Ajout d'une url sur l'action du clique sur la notification
		/// </summary>
		/// <param name="url"></param>
		/// <returns></returns>
		public WebPushNotification WithURL(string url)
		{
			// The url is escaped as one data string, so "/" and "?" inside it are percent-encoded;
			// WithAction does not escape.
			this.Notification.data.onActionClick["default"].url = "/home/#" + Uri.EscapeDataString(url);
			return this;
		}

		/// <summary>
		/// Envoi la notification PUSH. Si de multiples notifications de la part d'un même client sont envoyées avec la même CorrelationId, la dernière seule sera conservée (si le terminal témoigne de la présence de l'app suite à l'obtention des droits de notification pour l'application) 
		/// </summary>
		/// <param name="ctx"></param>
		/// <param name="limit_to_params">Envoyer seulement aux profils contenant au moins l'un des paramètres indiqués (null pour tout le monde)</param>
		/// <param name="limit_to_rights">Envoyer seulement aux profils des personnes contenant au moins l'un des droits indiqués (null pour tout le monde)</param>
		/// <param name="limit_to_profil">Envoyer seulement aux profils indiqués (null pour tout le monde)</param>
		/// <param name="limit_to_no_mags">Envoyer seulement aux personnes contectées depuis l'un des magasins indiqués (null pour tout le monde)</param>
		/// <param name="limit_to_no_app_access">Envoyer seulement à ces personnes / app (null pour tout le monde)</param>
		public List<ulong> Send(ContexteReplicateur ctx, IEnumerable<string> limit_to_params = null, IEnumerable<CSTRights> limit_to_rights = null, IEnumerable<long> limit_to_profil = null, IEnumerable<long> limit_to_no_mags = null, IEnumerable<long> limit_to_no_app_access = null)
		{
			// Blocks on SendAsync; ConfigureAwait(false) avoids deadlocking on a captured
			// synchronization context.
			return SendAsync(ctx, limit_to_params, limit_to_rights, limit_to_profil, limit_to_no_mags, limit_to_no_app_access).ConfigureAwait(false).GetAwaiter().GetResult();
		}

		public string ToJSON()
		{
			return JsonConvert.SerializeObject(this.Notification);
		}

		public void FromJSON(string json)
		{
			// Replaces the whole notification; Apps, Message and Args are kept.
			this.Notification = JsonConvert.DeserializeObject<NotificationObject>(json);
		}

		/// <summary>
		/// Envoi la notification PUSH. Si de multiples notifications de la part d'un même client sont envoyées avec la même CorrelationId, la dernière seule sera conservée (si le terminal témoigne de la présence de l'app suite à l'obtention des droits de notification pour l'application) 
		/// </summary>
		/// <param name="ctx"></param>
		/// <param name="limit_to_params">Envoyer seulement aux profils contenant au moins l'un des paramètres indiqués (null pour tout le monde)</param>
		/// <param name="limit_to_rights">Envoyer seulement aux profils des personnes contenant au moins l'un des droits indiqués (null pour tout le monde)</param>
		/// <param name="limit_to_profil">Envoyer seulement aux profils indiqués (null pour tout le monde)</param>
		/// <param name="limit_to_no_mags">Envoyer seulement aux personnes contectées depuis l'un des magasins indiqués (null pour tout le monde)</param>
		/// <param name="limit_to_no_app_access">Envoyer seulement à ces personnes / app (null pour tout le monde)</param>
		public async Task<List<ulong>> SendAsync(ContexteReplicateur ctx, IEnumerable<string> limit_to_params = null, IEnumerable<CSTRights> limit_to_rights = null, IEnumerable<long> limit_to_profil = null, IEnumerable<long> limit_to_no_mags = null, IEnumerable<long> limit_to_no_app_access = null)
		{
			// Renotify without a tag is switched off, since renotify only acts on a notification
			// replacing one with the same tag.
			if (this.Notification.renotify)
			{
				if (this.Notification.tag == null || this.Notification.tag == "")
					this.Notification.renotify = false;
			}

			// Holds the no_app_access of each subscription a send succeeded for; failures are only
			// logged.
			List<ulong> appAccess = new List<ulong>();
			VAPIDKeys vapid_service = GetVAPIDKeys(ctx);
			if (vapid_service != null)
			{
				//generate sql
				StringBuilder sql = new StringBuilder();
				sql.Append("SELECT no_app_access, guid, no_profil, push_subscription FROM app_access WHERE push_subscription != ''");
				List<object> args = new List<object>();

				// Empty filter collections are treated like null: no restriction.
				if (limit_to_no_app_access != null && limit_to_no_app_access.Count() > 0)
				{
					// {n} placeholders are numbered by args.Count before each Add, so each number
					// matches its argument's index.
					sql.Append(" AND no_app_access::TEXT IN {" + args.Count.ToString() + "}");
					args.Add(limit_to_no_app_access);
				}
				if (limit_to_profil != null && limit_to_profil.Count() > 0)
				{
					sql.Append(" AND no_profil::TEXT IN {" + args.Count.ToString() + "}");
					args.Add(limit_to_profil);
				}

				// Limitation aux mags connectés
				if (limit_to_no_mags != null && limit_to_no_mags.Count() > 0)
				{
					// This filter wraps its placeholder in parentheses, unlike the two filters
					// above.
					sql.Append(" AND no_rep_replicateur_use IN (SELECT no_rep_replicateur FROM rep_replicateur WHERE no_magasin::TEXT IN ({" + args.Count.ToString() + "}))");
					args.Add(limit_to_no_mags);
				}

				if (Apps != null && Apps.Count > 0)
				{
					// "FALSE OR ..." lets every app add an OR clause, so a row matches if apps_id
					// holds any of the listed ids.
					sql.Append(" AND (FALSE");
					foreach (string appid in Apps)
					{
						// apps_id is a comma list; the four patterns cover an exact value, first,
						// last and middle positions, e.g. "a,b,c" matches "b" by the last one.
						sql.Append(" OR apps_id ILIKE {" + args.Count.ToString() + "}");
						sql.Append(" OR apps_id ILIKE {" + args.Count.ToString() + "} || ',%'");
						sql.Append(" OR apps_id ILIKE '%,' || {" + args.Count.ToString() + "}");
						sql.Append(" OR apps_id ILIKE '%,' || {" + args.Count.ToString() + "} || ',%'");
						args.Add(appid);
					}
					sql.Append(")");
				}

				using (WebPushClient c = new WebPushClient())
				{
					// Préparation du webpush
					string url = "https://" + ctx.Daemon.Env.Domain + ":" + ctx.Daemon.Env.SecuredPort.ToString() + "/home/";
					// A deep copy through JSON, so the per-recipient translations below never
					// overwrite the template strings.
					var notification = JsonConvert.DeserializeObject<NotificationObject>(JsonConvert.SerializeObject(this.Notification));
					VapidDetails v = new VapidDetails(url, vapid_service.Public, vapid_service.Private);

					await ctx.SqlForEachAsync(sql.ToString(), async data =>
					{
						try
						{
							// On limite selon les paramètres
							if (limit_to_params != null && limit_to_params.Count() > 0)
							{
								var parameters = MetierParametre.GetCacheParameters(ctx, data.GetInt64("no_profil"));
								//Analyse de chaque paramètre demandé
								bool hasone = false;
								foreach (var p in limit_to_params)
								{
									if (parameters.GetBool(p))
									{
										// Ce paramètre est dans le profil
										hasone = true;
										break;
									}
								}
								if (hasone == false)
									return; // Le profil n'a pas les paramètres
							}
							// On limite selon les droits
							if (limit_to_rights != null && limit_to_rights.Count() > 0 && MetierParametreRight.GetCacheRights(ctx, data.GetInt64("no_profil")).ContainsAtLeastOne(limit_to_rights.ToArray()) == false)
								return; // Pas les droits

							string push_subscription = data.GetString("push_subscription");

							if (push_subscription != null && push_subscription != "")
							{
								// Rebuilt for every row because culture can differ between calls;
								// the translation always starts from the untranslated template.
								var culture = LoadPack.CurrentCulture;
								// Préparat json
								notification.body = LoadPack.StringLangFormat(culture, this.Message, this.Args);
								notification.lang = culture.TwoLetterISOLanguageName;
								notification.title = LoadPack.Translate(culture, this.Notification.title);
								if (notification.actions != null)
									for (int i = 0; i < notification.actions.Count; i++)
									{
										notification.actions[i].title = LoadPack.Translate(culture, this.Notification.actions[i].title);
									}

								// Encodage du contenu
								// Nulls are left out so unset fields such as tag or actions are
								// absent rather than null in the payload.
								string jdata = JsonConvert.SerializeObject(new CompatibilityIosPushMessage<NotificationObject>(notification), Formatting.Indented, new JsonSerializerSettings()
								{
									NullValueHandling = NullValueHandling.Ignore
								});

								// Envoi async asynchrone
								await c.SendNotificationAsync(JsonConvert.DeserializeObject<PushSubscription>(push_subscription), jdata, v).ConfigureAwait(false);

								// appAccess is a plain list; adding to it assumes SqlForEachAsync
								// runs the callbacks one after another.
								appAccess.Add(data.GetUInt64("no_app_access"));
							}
						}
						catch (Exception ex)
						{
							// One failed recipient is logged and skipped so the others still get
							// the notification.
							ctx.Logs.Warning(ex, "Impossible d'envoyer une notification webpush à {0}", data.GetString("guid"));
						}
					}, args).ConfigureAwait(false);
				}
			}
			else
			{
				ctx.Logs.Warning("Impossible d'envoyer une notification PUSH : le service n'a pas encore généré de clé VAPID");
			}

			return appAccess;
		}
	}
}
