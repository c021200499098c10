/*
 * Injects the registry's items, status effects, recipes, pieces, prefabs and station conversions
 * into the game's ObjectDB and ZNetScene, using Harmony patches on their Awake and CopyOtherDB
 * methods, and fires the three events at those points. Init checks that the reflected members
 * exist and hands every patch to Patches.Apply as the Content module. The ObjectDB postfix fires
 * VanillaReady once, then Apply injects and fires ObjectDBReady under a reentrancy guard. The
 * ZNetScene prefix adds prefabs before Awake, and the postfix adds conversions and fires
 * SceneReady. ApplyLive repeats the injection on the current tables.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Obladex.Core;
using Patches = Obladex.Core.Patches;
using Obladex.Pure;
using UnityEngine;

namespace Obladex.Content
{
    /// <summary>
    /// The registry that lets independent mods extend the game's catalogues.
    ///
    /// Three events carry the contract. VanillaReady fires once, on the first
    /// complete item table. ObjectDBReady fires after the registry has been injected
    /// into an item table, and again after every later live apply. SceneReady fires
    /// after the world's own table is complete.
    ///
    /// A mod's handler may register further definitions from inside one of these
    /// events. So the table is never injected while it is being walked: a request
    /// made during the event is deferred, and the whole registry is injected once
    /// more after the event has finished.
    /// </summary>
    public static class ContentModule
    {
        public static event Action VanillaReady;
        public static event Action<ObjectDB> ObjectDBReady;
        public static event Action<ZNetScene> SceneReady;

        /// <summary>
        /// Set before VanillaReady is invoked, so a handler that triggers another table setup
        /// cannot fire the event a second time.
        /// </summary>
        private static bool _vanillaFired;

        /// <summary>True once VanillaReady has fired.</summary>
        public static bool IsVanillaReady
        {
            get { return _vanillaFired; }
        }

        // Set while VanillaReady runs; ApplyLive waits until the table setup is done.
        private static int _inTableSetup;

        /// <summary>
        /// Filled by the member check in Init. It stays null only when that check failed, and a
        /// failed check keeps the module off.
        /// </summary>
        private static MethodInfo _updateRegisters;

        internal static void Init()
        {
            // The out parameters store the reflected method and field as they resolve. A missing
            // one lands in the module's missing list and turns the module off.
            var members = new List<MemberInfoCheck>
            {
                MemberInfoCheck.Method(typeof(ObjectDB), "UpdateRegisters", Type.EmptyTypes, out _updateRegisters),
                MemberInfoCheck.Field(typeof(ZNetScene), "m_namedPrefabs", out Prefabs.NamedPrefabsField),
            };

            // Awake and CopyOtherDB share one postfix, and ZNetScene.Awake gets both a prefix and
            // a postfix.
            Patches.Apply("Content", new List<PatchSpec>
            {
                PatchSpec.Of(typeof(ObjectDB), "Awake", null, PatchKind.Postfix,
                    typeof(ContentModule), "ObjectDBPostfix"),
                PatchSpec.Of(typeof(ObjectDB), "CopyOtherDB", new Type[] { typeof(ObjectDB) }, PatchKind.Postfix,
                    typeof(ContentModule), "ObjectDBPostfix"),
                PatchSpec.Of(typeof(ZNetScene), "Awake", null, PatchKind.Prefix,
                    typeof(ContentModule), "ScenePrefix"),
                PatchSpec.Of(typeof(ZNetScene), "Awake", null, PatchKind.Postfix,
                    typeof(ContentModule), "ScenePostfix"),
            }, members);
        }

        // -- ObjectDB ---------------------------------------------------------

        // Both ObjectDB.Awake and CopyOtherDB pass through here, and every table
        // that arrives with items is injected.
        private static void ObjectDBPostfix(ObjectDB __instance)
        {
            // A table with no items is skipped. It neither counts as the first table nor receives
            // content.
            if (__instance == null || __instance.m_items == null || __instance.m_items.Count == 0) { return; }
            Prefabs.ForgetLoadedIndex();

            // VanillaReady fires on the first table setup only.
            _inTableSetup++;
            try
            {
                if (!_vanillaFired)
                {
                    _vanillaFired = true;
                    SafeEvents.Invoke(VanillaReady, "ContentModule.VanillaReady");
                }
            }
            finally
            {
                // The finally keeps the counter balanced even if invoking the event throws.
                _inTableSetup--;
            }

            // Injection runs after the counter is back to zero, so it also picks up what
            // VanillaReady handlers registered.
            Apply(__instance);
        }

        // One registration can trigger another while this is still walking, so such
        // a request is remembered and the registry is injected once more afterwards.
        // Each pass rewrites the whole registry, which leaves every entry in the same
        // state however many times it is asked for.
        private static int _applying;
        /// <summary>
        /// Set by a nested Apply call. At most one extra pass runs per outer call.
        /// </summary>
        private static bool _applyAgain;

        internal static void Apply(ObjectDB db)
        {
            // A nested call only flags the request. For example, an ObjectDBReady handler calls
            // ApplyLive while _applying is 1; the inner Apply returns here, and after the event
            // the outer call injects once more.
            if (_applying > 0)
            {
                _applyAgain = true;
                return;
            }
            _applying++;
            try
            {
                InjectAll(db);
                SafeEvents.Invoke(ObjectDBReady, db, "ContentModule.ObjectDBReady");
                if (_applyAgain)
                {
                    _applyAgain = false;
                    InjectAll(db);
                }
            }
            finally
            {
                _applying--;
                // Cleared in the finally, so a request left by a failed pass does not carry over
                // to the next call.
                _applyAgain = false;
            }
        }

        private static void InjectAll(ObjectDB db)
        {
            try
            {
                bool registersStale = Items.InjectInto(db);
                // The |= operator does not short-circuit, so status effects are injected even when
                // the items pass already reported a change.
                registersStale |= StatusEffects.InjectInto(db);
                // The registers are rebuilt once, only when either pass reports a change, and
                // before recipes and pieces are injected. An exception at any step skips the rest
                // of this pass and is logged.
                if (registersStale) { _updateRegisters.Invoke(db, null); }
                Recipes.InjectInto(db);
                Pieces.InjectInto(db);
            }
            catch (Exception e) { Log.Error("Adding content to the item table failed: " + e); }
        }

        // -- ZNetScene --------------------------------------------------------

        // Prefix, so the prefabs are in place before Awake runs.
        private static void ScenePrefix(ZNetScene __instance)
        {
            Prefabs.ForgetLoadedIndex();
            try { Prefabs.InjectBeforeAwake(__instance); }
            catch (Exception e) { Log.Error("Adding prefabs to the world failed: " + e); }
        }

        // Postfix, so the station conversions are added to the finished scene.
        private static void ScenePostfix(ZNetScene __instance)
        {
            try { Conversions.InjectInto(__instance); }
            catch (Exception e) { Log.Error("Adding station conversions failed: " + e); }
            // SceneReady fires even when adding conversions failed.
            SafeEvents.Invoke(SceneReady, __instance, "ContentModule.SceneReady");
        }

        // -- live reload ------------------------------------------------------

        /// <summary>
        /// Brings both game tables back in line with the registry after it changes.
        /// A no-op until the content module is on and the tables exist, and while a
        /// table setup is running; before that the Awake passes do the injection.
        /// </summary>
        internal static void ApplyLive()
        {
            // Before Init patched successfully, or when patching failed, there is nothing to keep
            // in step.
            if (!Patches.IsActive("Content")) { return; }
            // A call from a VanillaReady handler returns here, and the Apply that follows the
            // event covers it.
            if (_inTableSetup > 0) { return; }
            // Requires a non-empty item table, the same condition the postfix uses. Prefabs are
            // not injected again here; only the conversions on the live scene are redone.
            if (ObjectDB.instance != null && ObjectDB.instance.m_items.Count > 0) { Apply(ObjectDB.instance); }
            if (ZNetScene.instance != null) { Conversions.InjectInto(ZNetScene.instance); }
        }

        // ---- module state -------------------------------------------------

        /// <summary>
        /// The mod that registered something, for validation messages: the name of
        /// its assembly.
        /// </summary>
        internal static string Owner(Assembly a)
        {
            // A null assembly is reported as "unknown".
            return a != null ? a.GetName().Name : "unknown";
        }

        // ---- diagnostics --------------------------------------------------

        /// <summary>Every definition this module currently holds.</summary>
        public static IEnumerable<ContentEntry> Entries
        {
            get { return ContentRegistry.Snapshot().AsReadOnly(); }
        }

        /// <summary>A copy of the registry's checksums.</summary>
        public static ContentHashes Fingerprint
        {
            get { return ContentFingerprint.Copy(ContentRegistry.Hashes()); }
        }
    }
}
