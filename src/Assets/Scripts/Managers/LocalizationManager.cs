/*
 * Maps between three language vocabularies and keeps the chosen server language key. The three are
 * Unity system-language names, the server's language keys, and the keys passed to
 * SmartLocalization's LanguageManager. CurrentServerLanguage resolves lazily from the logged-in
 * user's LanguageKey or, failing that, from the device language. Awake and ChangeLanguage then
 * translate it to a LanguageManager key and apply it. Each conversion falls back to English ("en"
 * or "English") when a key is missing, and GetLocalizedText falls back to the lookup key itself.
 */
using System.Collections.Generic;

using UnityEngine;
using SmartLocalization;

namespace PixelStarships
{
    public class LocalizationManager : SingletonManager<LocalizationManager>
    {
        /// <summary>
        /// Gets the supported languages dictionary by key.
        /// </summary>
        /// <value>The supported languages by key.</value>
        public static readonly Dictionary<string, string> supportedLanguagesByKey = new Dictionary<string, string>
        {
            { string.Empty, "English" }, //default

            { "ar", "Arabic" },
            { "zh-Hans", "ChineseSimplified" },
            { "zh-Hant", "ChineseTraditional" },
            { "nl", "Dutch" },
            { "en", "English" },
            { "fr", "French" },
            { "de", "German" },
            { "id", "Indonesian" },
            { "it", "Italian" },
            { "ja", "Japanese" },
            { "ko", "Korean" },
            { "pt", "Portuguese" },
            { "ru", "Russian" },
            { "es", "Spanish" },
            { "sv", "Swedish" },
            { "th", "Thai" },
            { "tr", "Turkish" },
            { "vi", "Vietnamese" },
        };
        /// <summary>
        /// Keyed by Application.systemLanguage names as produced by ToString(), with server
        /// language keys as values. Both "Chinese" and "ChineseSimplified" map to "zh-Hans", and
        /// "Unknown" and the empty name map to "en". Many entries here have no counterpart in
        /// supportedLanguagesByKey, so ChangeLanguage later reduces them to "en".
        /// </summary>
        public static readonly Dictionary<string, string> serverLanguageKeys = new Dictionary<string, string>
        {          
            { string.Empty, "en" }, //default
		    { "Afrikaans", "af" },
		    { "Arabic", "ar" },
		    { "Basque", "eu" },
		    { "Belarusian", "be" },
		    { "Bulgarian", "bg" },
		    { "Catalan", "ca" },
		    { "Chinese", "zh-Hans" },
            { "ChineseSimplified", "zh-Hans" },
            { "ChineseTraditional", "zh-Hant" },
		    { "Czech", "cs" },
		    { "Danish", "da" },
		    { "Dutch", "nl" },
		    { "English", "en" },
		    { "Estonian", "et" },
		    { "Faroese", "fo" },
		    { "Finnish", "fi" },
		    { "French", "fr" },
		    { "German", "de" },
		    { "Greek", "el" },
		    { "Hebrew", "he" },
		    { "Hungarian", "hu" },
		    { "Icelandic", "is" },
		    { "Indonesian", "id" },
		    { "Italian", "it" },
		    { "Japanese", "ja" },
		    { "Korean", "ko" },
		    { "Latvian", "lv" },
		    { "Lithuanian", "lt" },
		    { "Norwegian", "no" },
		    { "Polish", "pl" },
		    { "Portuguese", "pt" },
		    { "Romanian", "ro" },
		    { "Russian", "ru" },
		    { "SerboCroatian", "sr" },
		    { "Slovak", "sk" },
		    { "Slovenian", "sl" },
		    { "Spanish", "es" },
		    { "Swedish", "sv" },
            { "Thai", "th" },
		    { "Turkish", "tr" },
		    { "Ukrainian", "uk" },
		    { "Vietnamese", "vi" },
		    { "Unknown", "en" }, 
        };
        /// <summary>
        /// Translates server keys to the codes given to LanguageManager.ChangeLanguage. Only the
        /// Chinese entries change form ("zh-Hans" to "zh-CHS", "zh-Hant" to "zh-CHT"), and regional
        /// forms such as "es-ES" collapse to the bare code. There is no empty-string key, so an
        /// empty server key converts to "en".
        /// </summary>
        public static readonly Dictionary<string, string> unityLanguageKeys = new Dictionary<string, string>
        {
		    { "af", "af" }, 
		    { "ar", "ar" }, 
		    { "eu", "eu" }, 
		    { "be", "be" }, 
		    { "bg", "bg" }, 
		    { "ca", "ca" }, 
		    { "zh-Hans", "zh-CHS" }, 
            { "zh-Hant", "zh-CHT" }, 
		    { "cs", "cs" }, 
		    { "da", "da" }, 
		    { "nl", "nl" }, 
		    { "en", "en" }, 
		    { "et", "et" }, 
		    { "fo", "fo" }, 
		    { "fi", "fi" }, 
		    { "fr", "fr" }, 
		    { "de", "de" }, 
		    { "el", "el" }, 
		    { "he", "he" }, 
		    { "hu", "hu" }, 
		    { "is", "is" }, 
		    { "id", "id" }, 
		    { "it", "it" }, 
		    { "ja", "ja" }, 
		    { "ko", "ko" }, 
		    { "lv", "lv" }, 
		    { "lt", "lt" }, 
		    { "no", "no" }, 
		    { "pl", "pl" }, 
            { "pt", "pt" }, 
            { "pt-PT", "pt" }, 
		    { "ro", "ro" }, 
		    { "ru", "ru" }, 
		    { "sr", "sr" }, 
		    { "sk", "sk" }, 
		    { "sl", "sl" }, 
		    { "es", "es" }, 
		    { "es-ES", "es" }, 
		    { "sv", "sv" }, 
		    { "sv-SE", "sv" }, 
		    { "th", "th" }, 
		    { "tr", "tr" }, 
		    { "uk", "uk" }, 
		    { "vi", "vi" }, 
        };

		/// <summary>
		/// Gets or sets the current language.
		/// </summary>
        private string _currentServerLanguage = string.Empty;
        /// <summary>
        /// An empty backing value means not yet resolved: the getter fills it on first read, and
        /// assigning string.Empty makes the next read resolve again. Example: with no user key and
        /// the device set to Chinese Traditional, ToString() gives "ChineseTraditional", which
        /// resolves to "zh-Hant".
        /// </summary>
        public string CurrentServerLanguage
		{
			get
			{
                if (_currentServerLanguage == string.Empty)
                {
                    Debug.LogWarning("Application Language: " + Application.systemLanguage.ToString());
                    // The user's LanguageKey wins when the user exists and the key is neither null
                    // nor empty. Otherwise the device language name goes through
                    // serverLanguageKeys, defaulting to "en".
                    _currentServerLanguage = (SingletonManager<UserManager>.Instance.user != null && SingletonManager<UserManager>.Instance.user.LanguageKey != string.Empty && SingletonManager<UserManager>.Instance.user.LanguageKey != null) ? SingletonManager<UserManager>.Instance.user.LanguageKey : ConvertLanguageStringToServerLanguageKey(Application.systemLanguage.ToString());
                }

                return _currentServerLanguage;
			}
			set
			{
				_currentServerLanguage = value;
			}
		}

        public LanguageManager languageManager;

        /// <summary>
        /// Takes the SmartLocalization singleton, keeps it alive across scene loads and applies the
        /// resolved language at once. Unlike ChangeLanguage, this path skips
        /// CheckIfLanguageSupported, so a Slovak device reaches LanguageManager as "sk".
        /// </summary>
        void Awake()
        {
            languageManager = LanguageManager.Instance;
            DontDestroyOnLoad(languageManager);

            string unityLanguageKey = ConvertServerLanguageKeyToUnityLanguageKey(CurrentServerLanguage);
            languageManager.ChangeLanguage(unityLanguageKey);

            Debug.LogWarning("Server Language: " + CurrentServerLanguage);
            Debug.LogWarning("Unity Language: " + unityLanguageKey);
        }

        public void ChangeLanguage(string newLanguage)
        {           
            CurrentServerLanguage = newLanguage;
            // The stored server key stays as given; only the key sent to LanguageManager is
            // narrowed. Example: "sk" is stored, CheckIfLanguageSupported returns "en", and
            // LanguageManager receives "en".
            string unityLanguageKey = ConvertServerLanguageKeyToUnityLanguageKey(CheckIfLanguageSupported(CurrentServerLanguage));
            languageManager.ChangeLanguage(unityLanguageKey);

            Debug.LogWarning("Updated Server Language: " + CurrentServerLanguage);
            Debug.LogWarning("Updated Unity Language: " + unityLanguageKey);
        }

        /// <summary>
        /// The empty key counts as supported here and is returned unchanged; it then converts to
        /// "en" because unityLanguageKeys has no empty entry.
        /// </summary>
        public string CheckIfLanguageSupported(string languageKey)
        {
            if (supportedLanguagesByKey.ContainsKey(languageKey))
                return languageKey;

            return "en";
        }


        public string GetLocalizedText(string key) {
            string result = languageManager.GetTextValue(key);
           
            // A null or empty lookup result returns the key itself, so text such as "Connection
            // Failure." stays readable without a translation.
            return (result == null || result == string.Empty) ? key : result;
        }


        public string ConvertServerLanguageKeyToUnityLanguageKey(string serverKey)
        {
            return unityLanguageKeys.ContainsKey(serverKey) ? unityLanguageKeys[serverKey] : "en";
        }

        public string ConvertLanguageStringToServerLanguageKey(string language)
        {
            return serverLanguageKeys.ContainsKey(language) ? serverLanguageKeys[language] : "en";
        }

        public string ConvertServerLanguageKeyToLanguageName(string serverKey)
        {
            return supportedLanguagesByKey.ContainsKey(serverKey) ? supportedLanguagesByKey[serverKey] : "English";
        }
    }
}
