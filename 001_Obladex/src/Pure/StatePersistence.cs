/*
 * Turns a world's saved key-value set into a store's starting values and keeps the file in step
 * afterwards. Prepare removes the schema stamp, migrates an older save in place through the
 * store's callback, and filters keys and values through StateLimits. It returns a PersistLoad
 * verdict. ApplyLoad uses that verdict either to rewrite a migrated file or to block writes to one
 * that could not be read as the current schema. Write then records each later change and stamps
 * the schema again. The class keeps no state of its own; everything lives in the KvStore passed
 * in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Obladex.Pure
{
    /// <summary>The server's copies across sessions: what gets remembered, under
    /// which name, and how a file written by an older version is brought forward.
    /// Pure: it says what to do; FileIo and StateChannel do it.</summary>
    internal static class StatePersistence
    {
        /// <summary>The key the schema number is saved under. It is not a value a
        /// store wrote, and never appears in one of the store's own keys.</summary>
        public const string SchemaKey = "\u0001schema";

        /// <summary>What the synced-state files are named.</summary>
        public const string FilePrefix = "obladex.state.";

        /// <summary>A world-data id with every character outside letters, digits,
        /// '.', '-' and '_' replaced by '_'.</summary>
        public static string FileStem(string worldDataId)
        {
            // Map to FilePath's allowed alphabet so the resulting stem is always
            // writable.
            var safe = new StringBuilder();
            // A null id gives an empty stem.
            var source = worldDataId ?? "";
            for (var i = 0; i < source.Length; i++)
            {
                var ch = source[i];
                // For example, "my world/1" becomes "my_world_1". char.IsLetterOrDigit also
                // accepts non-ASCII letters and digits.
                safe.Append(char.IsLetterOrDigit(ch) || ch == '.' || ch == '-' || ch == '_' ? ch : '_');
            }
            return safe.ToString();
        }

        /// <summary>True when an id would select the synced-state transport owned by
        /// this framework rather than an ordinary world-data file.</summary>
        public static bool IsReservedWorldDataId(string worldDataId)
        {
            // Compared on the sanitised stem and ignoring case. So "Obladex.State.x" is
            // reserved, but "obladex state x" becomes "obladex_state_x" and is not.
            return FileStem(worldDataId).StartsWith(FilePrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>What Prepare made of a save.</summary>
        public static PersistLoad Prepare(
            IDictionary<string, string> saved, int currentSchema,
            Action<int, IDictionary<string, string>> migrate,
            out Dictionary<string, string> values,
            out Dictionary<string, string> fileValues,
            out List<string> skipped, out string error)
        {
            values = new Dictionary<string, string>(StringComparer.Ordinal);
            fileValues = null;
            skipped = new List<string>();
            error = null;
            // A null or empty save is Fresh: empty values, no skips and no error.
            if (saved == null || saved.Count == 0) return PersistLoad.Fresh;
            var raw = new Dictionary<string, string>(StringComparer.Ordinal);
            // The stamp is kept out of raw, so the migrate callback sees only the store's own
            // keys.
            foreach (var pair in saved) if (pair.Key != SchemaKey) raw[pair.Key] = pair.Value;
            // A save with no stamp is taken as the current schema.
            var version = currentSchema;
            string srv;
            if (saved.TryGetValue(SchemaKey, out srv) &&
                !int.TryParse(srv, NumberStyles.Integer, CultureInfo.InvariantCulture, out version))
            {
                error = "its schema version '" + srv + "' is not a number";
                return PersistLoad.MigrateFailed;
            }
            var result = PersistLoad.Loaded;
            // A newer save still loads its values as they are; ApplyLoad then blocks every write
            // back to its file.
            if (version > currentSchema)
                result = PersistLoad.NewerSchema;
            else if (version < currentSchema)
            {
                if (migrate == null)
                {
                    error = "it was saved under schema " + version + ", this version uses " + currentSchema
                        + " and the store has no Migrate";
                    return PersistLoad.MigrateFailed;
                }
                // The callback gets the old version and changes raw in place. If it throws, the
                // result is MigrateFailed with empty values.
                try { migrate(version, raw); }
                catch (Exception ex) { error = "Migrate from schema " + version + " to " + currentSchema + " failed: " + ex; return PersistLoad.MigrateFailed; }
                // The converted set, stamped with the current schema, is what goes
                // back to the file, so the next session reads it as any other.
                fileValues = new Dictionary<string, string>(StringComparer.Ordinal);
                // A key the callback set to null is dropped from the file as well as from the
                // values.
                foreach (var pair in raw) if (pair.Key != SchemaKey && pair.Value != null) fileValues[pair.Key] = pair.Value;
                fileValues[SchemaKey] = currentSchema.ToString(CultureInfo.InvariantCulture);
                result = PersistLoad.Migrated;
            }
            foreach (var pair in raw)
            {
                if (pair.Key == SchemaKey || pair.Value == null) continue;
                string why;
                // A key or value that StateLimits rejects is listed in skipped instead of loaded.
                // The list is sorted ordinally so its order is the same across runs.
                if (StateLimits.KeyProblem(pair.Key) != null ||
                    StateLimits.ValueCheck(pair.Value, out why) != StateResult.Applied)
                    skipped.Add(pair.Key);
                else values[pair.Key] = pair.Value;
            }
            skipped.Sort(StringComparer.Ordinal);
            return result;
        }

        /// <summary>Bring a file back into line with what was loaded from it: a
        /// migrated set replaces its contents, and a file that could not be read as
        /// this version's is never written back.</summary>
        public static void ApplyLoad(KvStore file, PersistLoad load,
                                     Dictionary<string, string> fileValues)
        {
            if (file == null) return;
            // Both verdicts set the block and return before any rewrite.
            if (load == PersistLoad.NewerSchema || load == PersistLoad.MigrateFailed)
            {
                // Never written back under an older schema than the one inside it.
                file.WriteBlocked = true;
                return;
            }
            // Only a migrated load with converted values rewrites the file, and not when the file
            // is already blocked.
            if (load != PersistLoad.Migrated || fileValues == null || file.WriteBlocked) return;
            file.Data.Clear();
            foreach (var pair in fileValues) file.Data[pair.Key] = pair.Value;
            file.Dirty = true;
        }

        /// <summary>A change as the file should hold it next. Blocked for the rest of
        /// the session once a newer schema was found inside: writing the current one
        /// over it would discard what the other version wrote in it.</summary>
        public static bool Write(KvStore file, string key, string value, int schema)
        {
            // Returns false and changes nothing when there is no file or writes are blocked.
            if (file == null || file.WriteBlocked) return false;
            string current;
            var has = file.Data.TryGetValue(key, out current);
            if (value == null)
            {
                // A null value removes the key, and the file is marked dirty only if the key was
                // there.
                if (has) { file.Data.Remove(key); file.Dirty = true; }
            }
            else if (!has || current != value)
            { file.Data[key] = value; file.Dirty = true; }
            // Stamped too, because another version's load is what reads this file:
            // one that finds no stamp assumes this one's layout and gets numbers
            // out of encodings it does not know.
            var schemaText = schema.ToString(CultureInfo.InvariantCulture);
            string stamped;
            if (!file.Data.TryGetValue(SchemaKey, out stamped) || stamped != schemaText)
            { file.Data[SchemaKey] = schemaText; file.Dirty = true; }
            return true;
        }
    }
}
