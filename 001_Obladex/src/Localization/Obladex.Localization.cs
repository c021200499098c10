/*
 * Keeps added words per language and copies them into the game's live translation dictionary
 * through reflection. Words come in through Add, LoadModFiles and their JSON files, and every path
 * stores them through AddInternal. The SetupLanguage patch injects them again whenever the game
 * sets up a language, and the single-word Add also pushes its word at once. Under a language other
 * than English, English words fill only the keys the dictionary lacks, and the language's own
 * words overwrite. After each change the game's translation cache is emptied if its EvictAll
 * method was found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Obladex.Core;
using Obladex.Pure;

namespace Obladex.Localization
{
    /// <summary>
    /// Adding words to the game's translations without changing the game's words.
    ///
    /// Words are kept per language. Under the selected language its own words
    /// are used, and English words fill the keys that language lacks.
    /// </summary>
    public static class Translations
    {
        public const string Fallback = "English";

        /// <summary>
        /// Found by Init through reflection. _cacheField and _evictAll are optional and may stay
        /// null.
        /// </summary>
        private static FieldInfo _instanceField;
        private static FieldInfo _translationsField;
        private static FieldInfo _cacheField;
        private static MethodInfo _evictAll;

        /// <summary>Fires after words are injected into the game's current language.</summary>
        public static event Action LanguageApplied;

        internal static void Init()
        {
            // If the patch or either required field is missing, setup stops here: words are still
            // stored but are never applied.
            if (!Patches.Apply("Localization", new System.Collections.Generic.List<PatchSpec> { PatchSpec.Of(typeof(global::Localization), "SetupLanguage", new Type[] { typeof(string) }, PatchKind.Postfix, typeof(Translations), "SetupLanguagePostfix", HarmonyLib.Priority.Normal) }, new System.Collections.Generic.List<MemberInfoCheck> { MemberInfoCheck.Field(typeof(global::Localization), "m_instance", out _instanceField), MemberInfoCheck.Field(typeof(global::Localization), "m_translations", out _translationsField) })) return;
            _cacheField = typeof(global::Localization).GetField("m_cache", BindingFlags.Instance | BindingFlags.NonPublic);
            // EvictAll is looked up with no parameters on the cache field's own type. Without it,
            // words are still written but cached lookups are not cleared.
            if (_cacheField != null) _evictAll = _cacheField.FieldType.GetMethod("EvictAll", Type.EmptyTypes);
            // Applies words that were added before Init ran to the language already loaded.
            ApplyNow();
        }

        /// <summary>
        /// Add a word under a key (a leading '$' is dropped). Under the language
        /// the game is using it takes effect at once, English words fill keys that
        /// language lacks, and any other language waits for the next switch to it.
        /// </summary>
        public static void Add(string language, string key, string text)
        {
            // The stripped key is passed on, so '$hello' and 'hello' land on the same entry.
            key = AddInternal(language, key, text);
            ApplyOne(language, key, text ?? "");
        }

        /// <summary>Several words at once.</summary>
        public static void Add(string language, IDictionary<string, string> words)
        {
            if (words == null) throw new ArgumentNullException("words");
            foreach (KeyValuePair<string, string> pair in words) AddInternal(language, pair.Key, pair.Value);
            // All words are stored first, then injected once rather than once per word.
            ApplyNow();
        }

        /// <summary>
        /// Load a mod's translations from its files: a file named after a
        /// language, in a Translations folder next to the mod's DLL, or as a
        /// resource called <c>&lt;Assembly&gt;.Translations.&lt;Language&gt;.json</c>.
        /// Returns how many words were added.
        /// </summary>
        public static int LoadModFiles(Assembly mod = null)
        {
            // With no argument, the assembly that called this method is used.
            mod = mod ?? Assembly.GetCallingAssembly();
            int added = 0;

            // Files directly in Translations take their language from the file name, so
            // Translations/German.json is German. In a subfolder, the folder's name is the
            // language for every JSON file under it at any depth, for example
            // Translations/German/ui/menu.json.
            string folder = Path.Combine(Path.GetDirectoryName(mod.Location), "Translations");
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder, "*.json"))
                    added += LoadFile(Path.GetFileNameWithoutExtension(file), file);
                foreach (string sub in Directory.GetDirectories(folder))
                    foreach (string file in Directory.GetFiles(sub, "*.json", SearchOption.AllDirectories))
                        added += LoadFile(Path.GetFileName(sub), file);
            }

            foreach (string resource in mod.GetManifestResourceNames())
            {
                // The resource name must contain .Translations. and end in .json; TranslationNames
                // works out the language from the rest of the name.
                if (resource.IndexOf(".Translations.", StringComparison.OrdinalIgnoreCase) < 0
                    || !resource.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                string language = TranslationNames.LanguageFromResource(resource);
                if (language == null) { Log.Warn("Translation resource '" + resource + "' has no language in its name (expected *.Translations.<Language>.json); skipped."); continue; }
                try
                {
                    using (Stream s = mod.GetManifestResourceStream(resource))
                    using (StreamReader r = new StreamReader(s)) added += LoadJson(language, r.ReadToEnd(), resource);
                }
                catch (Exception e) { Log.Error("Translation resource '" + resource + "' could not be read: " + e.Message); }
            }
            ApplyNow();
            // The count is entries read, duplicates included: a key found in two files counts
            // twice but is stored once, and the later file wins.
            return added;
        }

        private static int LoadFile(string language, string path)
        {
            // A read error, or the ArgumentException that AddInternal throws for an empty key, is
            // logged and counts as 0. Keys stored before the failure stay stored.
            try { return LoadJson(language, File.ReadAllText(path), path); }
            catch (Exception e) { Log.Error("Translation file '" + path + "' could not be read: " + e.Message); return 0; }
        }

        private static int LoadJson(string language, string json, string source)
        {
            Dictionary<string, string> words;
            try { words = JsonConvert.DeserializeObject<Dictionary<string, string>>(json); }
            catch (Exception e) { Log.Error("Translation file '" + source + "' is not a JSON object of strings: " + e.Message); return 0; }
            // A JSON null deserializes to null and adds nothing.
            if (words == null) return 0;
            foreach (KeyValuePair<string, string> pair in words) AddInternal(language, pair.Key, pair.Value);
            return words.Count;
        }

        // Remember a word under a language; a leading '$' on the key is dropped.
        private static string AddInternal(string language, string key, string text)
        {
            if (string.IsNullOrEmpty(language) || string.IsNullOrEmpty(key)) throw new ArgumentException("language and key are required");
            if (key[0] == '$') key = key.Substring(1);
            Dictionary<string, string> words;
            // Language names match case-insensitively through the Words comparer; keys within a
            // language are case-sensitive.
            if (!Words.TryGetValue(language, out words)) Words[language] = words = new Dictionary<string, string>(StringComparer.Ordinal);
            words[key] = text ?? "";
            return key;
        }

        /// <summary>Translate text the way the game shows its own words: keys give their words, anything else comes back as it is.</summary>
        public static string Localize(string text) => global::Localization.instance == null ? text : global::Localization.instance.Localize(text);

        /// <summary>
        /// Runs after the game sets up a language, so the added words are put back into the
        /// dictionary it has just prepared.
        /// </summary>
        private static void SetupLanguagePostfix(global::Localization __instance, string language) { Inject(__instance, language); }

        private static void ApplyNow()
        {
            if (!Patches.IsActive("Localization") || _instanceField == null) return;
            // The game's instance is read from its static field, and nothing happens while it is
            // null.
            global::Localization loc = _instanceField.GetValue(null) as global::Localization;
            if (loc != null) Inject(loc, loc.GetSelectedLanguage());
        }

        private static void ApplyOne(string language, string key, string text)
        {
            if (!Patches.IsActive("Localization") || _instanceField == null) return;
            global::Localization loc = _instanceField.GetValue(null) as global::Localization;
            if (loc == null) return;
            try
            {
                Dictionary<string, string> dict = _translationsField.GetValue(loc) as Dictionary<string, string>;
                if (dict == null) return;
                string selected = loc.GetSelectedLanguage();
                bool fallbackIsSelected = string.Equals(selected, Fallback, StringComparison.OrdinalIgnoreCase);
                // There are three cases. The selected language takes the word outright. English
                // fills a key the selected language lacks: under German, a new English 'hello' is
                // written only if the dictionary has no 'hello'. Any other language is stored for
                // its next setup without firing the event.
                if (string.Equals(language, selected, StringComparison.OrdinalIgnoreCase))
                    dict[key] = text;
                else if (string.Equals(language, Fallback, StringComparison.OrdinalIgnoreCase) && !fallbackIsSelected && !dict.ContainsKey(key))
                    dict[key] = text; // fallback key; never overwrite a key the selected language owns
                else
                    return; // language not active, nothing to inject
                // The cache is emptied so the new word shows at once instead of an old cached
                // lookup.
                if (_evictAll != null) _evictAll.Invoke(_cacheField.GetValue(loc), null);
            }
            catch (Exception e) { Log.Error("Adding a translation failed: " + e); return; }
            // Reached only when a word was written, so the event fires only on a real change.
            SafeEvents.Invoke(LanguageApplied, "Translations.LanguageApplied");
        }

        /// <summary>
        /// Put English words in for the keys the selected language lacks (all of
        /// them under English itself), then the selected language's own words,
        /// and drop anything cached against the old words.
        /// </summary>
        private static void Inject(global::Localization loc, string language)
        {
            try
            {
                Dictionary<string, string> dict = _translationsField.GetValue(loc) as Dictionary<string, string>;
                if (dict == null) return;
                Dictionary<string, string> english;
                // English goes in before the selected language, so the language's own words
                // overwrite any English filled in during this pass.
                if (Words.TryGetValue(Fallback, out english))
                    foreach (KeyValuePair<string, string> pair in english)
                        // English itself takes the words as given; under any other language a key the language
                        // already has is not overridden by an English word.
                        if (string.Equals(language, Fallback, StringComparison.OrdinalIgnoreCase) || !dict.ContainsKey(pair.Key))
                            dict[pair.Key] = pair.Value;
                Dictionary<string, string> own;
                if (!string.Equals(language, Fallback, StringComparison.OrdinalIgnoreCase) && Words.TryGetValue(language, out own))
                    foreach (KeyValuePair<string, string> pair in own)
                        dict[pair.Key] = pair.Value; // the chosen language's own words win
                if (_evictAll != null) _evictAll.Invoke(_cacheField.GetValue(loc), null);
            }
            catch (Exception e) { Log.Error("Adding translations failed: " + e); return; }
            SafeEvents.Invoke(LanguageApplied, "Translations.LanguageApplied");
        }

        // language -> (key -> words).
        private static readonly Dictionary<string, Dictionary<string, string>> Words = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
    }
}
