// Stand-in for the main add-in's translations: one class of keys per name, in Russian and
// English, read from Translations.json beside the assembly. A key the file lacks translates to
// the key itself.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace GalnerelAddIn.Localization
{
    public enum ELanguage
    {
        Russian,
        English
    }

    public class LocalizationDictionary
    {
        private readonly Dictionary<string, string> _translations;

        public LocalizationDictionary(Dictionary<string, string> translations)
        {
            _translations = translations ?? new Dictionary<string, string>();
        }

        public string GetTranslation(string key) => _translations.TryGetValue(key, out var text) ? text : key;
    }

    public class LocalizationLibrary
    {
        private readonly Dictionary<string, Dictionary<string, string>> _languages;

        public LocalizationLibrary(string translationClass)
        {
            var file = Path.Combine(AddIn.Folder, "Translations.json");
            var classes = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, Dictionary<string, string>>>>(File.ReadAllText(file));
            classes.TryGetValue(translationClass, out _languages);
        }

        public LocalizationDictionary GetDictionary(ELanguage language)
        {
            Dictionary<string, string> translations = null;
            _languages?.TryGetValue(language == ELanguage.English ? "en" : "ru", out translations);
            return new LocalizationDictionary(translations);
        }
    }
}
