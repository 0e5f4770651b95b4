// Stand-in for SmartLocalization (the localisation plug-in): LanguageManager keeps a table of texts per language and
// answers a key from the current language's table, or the key itself where the table has none. The game ships no
// language files in this build, so every table starts empty.
using System.Collections.Generic;
using UnityEngine;

namespace SmartLocalization
{
	public class LanguageManager : MonoBehaviour
	{
		static LanguageManager instance;

		readonly Dictionary<string, Dictionary<string, string>> languages = new Dictionary<string, Dictionary<string, string>>();
		Dictionary<string, string> current = new Dictionary<string, string>();

		public static LanguageManager Instance
		{
			get
			{
				if (instance == null)
					instance = new GameObject("LanguageManager").AddComponent<LanguageManager>();
				return instance;
			}
		}

		public void ChangeLanguage(string languageCode)
		{
			if (!languages.TryGetValue(languageCode, out current))
				languages[languageCode] = current = new Dictionary<string, string>();
		}

		public string GetTextValue(string key)
		{
			return current.TryGetValue(key, out string text) ? text : key;
		}
	}
}
