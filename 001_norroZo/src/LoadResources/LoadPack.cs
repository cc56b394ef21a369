using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace LoadResources
{
	/// <summary>
	/// Packs de langue : Lang/{langue}.json à côté du programme, un objet JSON qui donne la traduction de chaque texte
	/// </summary>
	public static class LoadPack
	{
		static readonly ConcurrentDictionary<string, Dictionary<string, string>> Packs = new ConcurrentDictionary<string, Dictionary<string, string>>();

		/// <summary>
		/// Culture du thread courant
		/// </summary>
		public static CultureInfo CurrentCulture => CultureInfo.CurrentCulture;

		/// <summary>
		/// Le texte tiré du pack de la culture, sinon le texte tel quel
		/// </summary>
		public static string Translate(CultureInfo culture, string text)
		{
			var pack = Packs.GetOrAdd(culture.TwoLetterISOLanguageName, lang =>
			{
				string file = Path.Combine(AppContext.BaseDirectory, "Lang", lang + ".json");
				return File.Exists(file) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
			});
			return text != null && pack.TryGetValue(text, out string translation) ? translation : text;
		}

		/// <summary>
		/// Le format traduit, rempli avec args pour cette culture
		/// </summary>
		public static string StringLangFormat(CultureInfo culture, string format, object[] args)
		{
			return string.Format(culture, Translate(culture, format), args);
		}
	}
}
