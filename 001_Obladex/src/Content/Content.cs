/*
 * Collects mod content (items, status effects, recipes and recipe edits, build pieces and station
 * conversions) in static lists, then copies it into the game's object database, build menus and
 * scene station prefabs when the InjectInto methods run. Each public Add reads the calling
 * assembly and passes it to an internal overload, which records ownership through Prefabs.Register
 * or ContentRegistry.Record and then calls ContentModule.ApplyLive. Every InjectInto checks for
 * objects already present before adding, so running it again over the same tables adds nothing
 * twice. Entries whose names are already taken are skipped with a warning logged once per key.
 * Recipes are built by looking their item up in the database, so a recipe for a mod item resolves
 * only once that item is in the table. ContentRegistry keeps the ownership records and caches a
 * snapshot of them, with its hashes, until a record is added or the plugin count changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Obladex.Compat;
using Obladex.Core;
using Obladex.Pure;
using Splatform;
using UnityEngine;

namespace Obladex.Content
{
  /// <summary>
  /// Add a new item to the game so that it shows up next to the vanilla ones.
  /// <para>
  /// The prefab is yours: give it an <see cref="ItemDrop"/> - that is what makes it an item.
  /// </para>
  /// <para>
  /// A clone of a vanilla item keeps its source's name, so set
  /// <c>ItemDrop.m_itemData.m_shared.m_name</c> to something of your own.
  /// </para>
  /// <para>
  /// The calling plugin is recorded as the item's maker.
  /// </para>
  /// </summary>
  public static class Items
  {
    /// <summary>
    /// Prefabs accepted so far, in the order they were added; they stay here so InjectInto can put
    /// them into an object database later.
    /// </summary>
    private static readonly List<GameObject> List = new List<GameObject>();
    /// <summary>
    /// Add an item prefab.
    /// </summary>
    /// <param name="itemPrefab">The item prefab. Give it an <see cref="ItemDrop"/>.</param>
    /// <param name="recipe">Optional recipe for it, added through <see cref="Recipes.Add(RecipeDef)"/>.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Add(GameObject itemPrefab, RecipeDef recipe = null)
    {
      // GetCallingAssembly is read in this NoInlining public method, so the recorded owner is the
      // plugin that called Items.Add and not this library.
      return Add(itemPrefab, recipe, Assembly.GetCallingAssembly());
    }
    internal static bool Add(GameObject itemPrefab, RecipeDef recipe, Assembly owner)
    {
      // A null prefab throws, but a prefab without an ItemDrop is only logged and rejected with
      // false.
      if (itemPrefab == null)
        throw new ArgumentNullException("itemPrefab");
      if (itemPrefab.GetComponent<ItemDrop>() == null)
      {
        Log.Error("'" + itemPrefab.name + "' has no ItemDrop; not an item.");
        return false;
      }
      // A prefab added a second time is not registered again, but the call still goes on to attach
      // any recipe it carries.
      if (!List.Contains(itemPrefab))
      {
        // When registration fails, the prefab is not listed and its recipe is not added either.
        if (!Prefabs.Register(itemPrefab, owner, ContentKind.Item))
          return false;
        List.Add(itemPrefab);
      }
      if (recipe != null)
      {
        // A blank recipe item defaults to the prefab's name. For example, prefab "SwordX" with an
        // empty Item gives a recipe for "SwordX", and Recipes.Add then names it "Recipe_SwordX".
        if (string.IsNullOrEmpty(recipe.Item))
          recipe.Item = itemPrefab.name;
        Recipes.Add(recipe, owner);
      }
      ContentModule.ApplyLive();
      return true;
    }
    /// <summary>
    /// Returns null both when the ItemDrop data is missing and when the shared name is empty, so
    /// unnamed items never collide on shared name.
    /// </summary>
    private static string SharedName(GameObject item)
    {
      var drop = item.GetComponent<ItemDrop>();
      string n = (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null) ? drop.m_itemData.m_shared.m_name : null;
      return string.IsNullOrEmpty(n) ? null : n;
    }
    /// <summary>
    /// Put the added items into the item table. An item whose prefab name or shared
    /// <c>m_name</c> is already taken is skipped with a warning; a clone of a vanilla item
    /// keeps its source's name, so give a clone a unique <c>ItemDrop.m_itemData.m_shared.m_name</c>.
    /// </summary>
    internal static bool InjectInto(ObjectDB db)
    {
      // True only when at least one item was appended to m_items.
      bool added = false;
      HashSet<string> existingPrefabs = null;
      Dictionary<string, string> sharedNames = null;
      foreach (var item in List)
      {
        // The same prefab object already in the table is skipped without a warning, which makes
        // repeated injection harmless.
        if (item == null || db.m_items.Contains(item))
          continue;
        // The lookup sets are built on the first item that actually needs checking; if every
        // listed item is already present, the table is never scanned.
        if (sharedNames == null)
        {
          // Built lazily, once, from the items already in the table.
          existingPrefabs = new HashSet<string>(StringComparer.Ordinal);
          sharedNames = new Dictionary<string, string>(StringComparer.Ordinal);
          foreach (var existing in db.m_items)
          {
            if (existing == null)
              continue;
            existingPrefabs.Add(existing.name);
            var existingName = SharedName(existing);
            // When several table items share a name, the first one keeps the entry, and the
            // warning below names it.
            if (existingName != null && !sharedNames.ContainsKey(existingName))
              sharedNames[existingName] = existing.name;
          }
        }
        // A different object with the same prefab name is already in the table, so this item is
        // dropped.
        if (existingPrefabs.Contains(item.name))
        {
          Log.WarnOnce("dupitem:" + item.name, "Item '" + item.name + "' already exists in the item table; the other one is kept.");
          continue;
        }
        // vanilla and any other mod alike; a clone keeps its source's name
        string shared = SharedName(item);
        // Example: a clone of a vanilla sword left with its source's shared name finds that name
        // here, with the vanilla prefab as 'taken', and is skipped.
        if (shared != null && sharedNames.TryGetValue(shared, out string taken))
        {
          // Two items with the same shared m_name cannot both be in the table: warn and skip it.
          Log.WarnOnce("dupshared:" + item.name, "Item '" + item.name + "' has the same item name '" + shared + "' as '" + taken + "' (a clone keeps its source's name); not added. Set ItemDrop.m_itemData.m_shared.m_name to a name of its own.");
          continue;
        }
        // Both sets are updated for each accepted item, so when two listed mod items share a name,
        // the later one is skipped as well.
        existingPrefabs.Add(item.name);
        if (shared != null)
          sharedNames[shared] = item.name;
        db.m_items.Add(item);
        added = true;
      }
      return added;
    }
  }

  /// <summary>
  /// Add status effects to the game's object database.
  /// </summary>
  public static class StatusEffects
  {
    /// <summary>
    /// Effects in the order they were added; duplicates by reference are kept out.
    /// </summary>
    private static readonly List<StatusEffect> List = new List<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Add(StatusEffect effect)
    {
      if (effect == null)
        throw new ArgumentNullException("effect");
      // Recorded before the list check; ContentRegistry ignores an identical record, so adding the
      // same effect twice records it once.
      ContentRegistry.Record(Assembly.GetCallingAssembly(), ContentKind.StatusEffect, effect.name);
      if (!List.Contains(effect)) List.Add(effect);
      ContentModule.ApplyLive();
    }
    internal static bool InjectInto(ObjectDB db)
    {
      bool added = false;
      foreach (var effect in List)
      {
        if (effect == null || db.m_StatusEffects.Contains(effect))
          continue;
        // A different effect object with the same name hash is already in the database; the
        // existing one stays.
        if (db.GetStatusEffect(effect.NameHash()) != null)
          Log.WarnOnce("dupse:" + effect.name, "Status effect '" + effect.name + "' already exists; the other one is kept.");
        else { db.m_StatusEffects.Add(effect); added = true; }
      }
      return added;
    }
  }

  /// <summary>
  /// Add recipes, and edit the game's own ones.
  /// </summary>
  public static class Recipes
  {
    /// <summary>
    /// Definitions keyed by recipe name; an Add with a name already present replaces the earlier
    /// definition.
    /// </summary>
    private static readonly Dictionary<string, RecipeDef> Defs = new Dictionary<string, RecipeDef>(StringComparer.Ordinal);
    /// <summary>
    /// Recipe objects by name, reused on every build so the same instance is refilled and
    /// m_recipes.Contains recognises it on later injections.
    /// </summary>
    private static readonly Dictionary<string, Recipe> Built = new Dictionary<string, Recipe>(StringComparer.Ordinal);
    /// <summary>
    /// Edits per recipe name, run in the order they were registered.
    /// </summary>
    private static readonly Dictionary<string, List<System.Action<Recipe>>> Edits = new Dictionary<string, List<System.Action<Recipe>>>(StringComparer.Ordinal);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Add(RecipeDef def)
    {
      Add(def, Assembly.GetCallingAssembly());
    }
    internal static void Add(RecipeDef def, Assembly owner)
    {
      if (def == null)
        throw new ArgumentNullException("def");
      // The item is required; the name defaults from it, so Item "X" with no Name becomes
      // "Recipe_X".
      if (string.IsNullOrEmpty(def.Item))
        throw new ArgumentException("RecipeDef.Item is empty");
      if (string.IsNullOrEmpty(def.Name))
        def.Name = "Recipe_" + def.Item;
      Defs[def.Name] = def;
      ContentRegistry.Record(owner, ContentKind.Recipe, def.Name);
      ContentModule.ApplyLive();
    }

    /// <summary>
    /// Turn a recipe off by its name.
    /// </summary>
    public static void Disable(string recipeName)
    {
      // Disabling is an edit, so it also applies to vanilla recipes and is reapplied each time
      // recipes are injected.
      Edit(recipeName, (Recipe r) => { r.m_enabled = false; });
    }

    /// <summary>Edit a recipe by its name, once the object database holds it.</summary>
    public static void Edit(string recipeName, System.Action<Recipe> edit)
    {
      // A null or empty name and a null edit both raise ArgumentException.
      if (string.IsNullOrEmpty(recipeName) || edit == null)
        throw new ArgumentException("recipe name and edit are required");
      List<System.Action<Recipe>> list;
      // The first edit for a name creates its list; later ones append to it.
      if (!Edits.TryGetValue(recipeName, out list))
        Edits[recipeName] = list = new List<System.Action<Recipe>>();
      list.Add(edit);
      ContentModule.ApplyLive();
    }
    internal static void InjectInto(ObjectDB db)
    {
      // A recipe whose name is already taken is not added - warn instead, once.
      foreach (var def in Defs.Values)
      {
        // Build has already logged a warning when it returns null.
        var recipe = Build(def, db);
        if (recipe == null)
          continue;  // already warned
        // The cached instance is already in this table from an earlier injection.
        if (db.m_recipes.Contains(recipe))
          continue;
        // A recipe of the same name but a different object is a duplicate, whether it comes from
        // the game or another mod.
        bool duplicate = false;
        foreach (var existing in db.m_recipes)
          if (existing != null && existing.name == recipe.name) { duplicate = true; break; }
        if (duplicate)
        { Log.WarnOnce("duprecipe:" + recipe.name, "Recipe '" + recipe.name + "' already exists; the other one is kept."); continue; }
        db.m_recipes.Add(recipe);
      }
      if (Edits.Count == 0)
        return;
      // Edits go to every recipe in the table whose name matches, vanilla or mod, and run again on
      // each call. A mod recipe is refilled from its definition first, so an edit such as Disable
      // still holds after the rebuild.
      foreach (var recipe in db.m_recipes)
      {
        if (recipe == null || !Edits.TryGetValue(recipe.name, out List<System.Action<Recipe>> edits))
          continue;
        foreach (var e in edits)
          try { e(recipe); }
          catch (System.Exception ex) { Log.Error("Edit of recipe '" + recipe.name + "' failed: " + ex); }
      }
    }
    private static Recipe Build(RecipeDef def, ObjectDB db)
    {
      // The item has to be in this database already, so a mod item's recipe needs the item
      // injected first.
      var itemPrefab = db.GetItemPrefab(def.Item);
      var item = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
      if (item == null)
      {
        Log.WarnOnce("recipeitem:" + def.Name, "Recipe '" + def.Name + "': item '" + def.Item + "' does not exist; recipe skipped.");
        return null;
      }
      Piece.Requirement[] requirements;
      // One unknown cost item rejects the whole recipe.
      if (!Requirements.Resolve(def.Requirements, db, "recipe '" + def.Name + "'", out requirements))
        return null;
      CraftingStation station = null;
      CraftingStation repair = null;
      // A named crafting station that cannot be found skips the recipe; an empty name leaves it
      // without a station.
      if (!string.IsNullOrEmpty(def.CraftingStation))
      {
        if ((station = Prefabs.Find<CraftingStation>(def.CraftingStation)) == null)
        { Log.WarnOnce("recipestation:" + def.Name, "Recipe '" + def.Name + "': crafting station '" + def.CraftingStation + "' does not exist; recipe skipped."); return null; }
      }
      // An unknown repair station is not an error and just leaves m_repairStation null.
      if (!string.IsNullOrEmpty(def.RepairStation))
        repair = Prefabs.Find<CraftingStation>(def.RepairStation);
      Recipe recipe;
      // A cached entry that is null, for example a destroyed Unity object, is replaced by a new
      // instance.
      if (!Built.TryGetValue(def.Name, out recipe) || recipe == null)
      {
        recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = def.Name;
        Built[def.Name] = recipe;
      }
      recipe.m_item = item;
      // Amount and MinStationLevel are clamped to at least 1, so 0 or -3 both become 1; other
      // fields are copied as given.
      recipe.m_amount = Math.Max(1, def.Amount);
      recipe.m_enabled = def.Enabled;
      recipe.m_craftingStation = station;
      recipe.m_repairStation = repair;
      recipe.m_minStationLevel = Math.Max(1, def.MinStationLevel);
      recipe.m_requireOnlyOneIngredient = def.RequireOnlyOneIngredient;
      recipe.m_qualityResultAmountMultiplier = def.QualityResultAmountMultiplier;
      recipe.m_listSortWeight = def.ListSortWeight;
      recipe.m_resources = requirements;
      return recipe;
    }
  }

  /// <summary>
  /// Requirements by item name, for pieces and recipes.
  /// </summary>
  internal static class Requirements
  {
    /// <summary>
    /// Resolve item names into the engine's requirement list; false (and a warning) when a
    /// cost item is unknown.
    /// </summary>
    internal static bool Resolve(List<RequirementDef> defs, ObjectDB db, string what, out Piece.Requirement[] result)
    {
      // A null list yields an empty array and true, meaning no cost.
      result = new Piece.Requirement[defs == null ? 0 : defs.Count];
      for (int i = 0; i < result.Length; i++)
      {
        var r = defs[i];
        var prefab = r == null ? null : db.GetItemPrefab(r.Item);
        var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (item == null)
        {
          // The warning key joins the context and the item name, so each missing item is reported
          // once per recipe or piece.
          Log.WarnOnce("req:" + what + ":" + (r == null ? "" : r.Item), what + ": cost item '" + (r == null ? "(null)" : r.Item) + "' does not exist; skipped.");
          return false;
        }
        // Amounts are copied unchecked; unlike the recipe fields, they are not clamped.
        result[i] = new Piece.Requirement { m_resItem = item, m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover };
      }
      return true;
    }
  }

  /// <summary>
  /// Add build piece prefabs to a build menu.
  /// </summary>
  public static class Pieces
  {
    /// <summary>
    /// Def is never null once stored, because Add substitutes a default PieceDef.
    /// </summary>
    private sealed class Entry { public GameObject Prefab; public PieceDef Def; }
    private static readonly List<Entry> List = new List<Entry>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Add(GameObject piecePrefab, PieceDef def = null)
    {
      return Add(piecePrefab, def, Assembly.GetCallingAssembly());
    }
    internal static bool Add(GameObject piecePrefab, PieceDef def, Assembly owner)
    {
      if (piecePrefab == null)
        throw new ArgumentNullException("piecePrefab");
      if (piecePrefab.GetComponent<Piece>() == null)
      {
        Log.Error("'" + piecePrefab.name + "' has no Piece; not a build piece.");
        return false;
      }
      // Re-adding a known prefab with a null def keeps the previous definition; passing a def
      // replaces it.
      foreach (var e in List)
        if (e.Prefab == piecePrefab)  // already added: only its definition is updated
        { e.Def = def ?? e.Def; ContentModule.ApplyLive(); return true; }
      // If registration fails, the piece is not listed.
      if (!Prefabs.Register(piecePrefab, owner, ContentKind.Piece))
        return false;
      List.Add(new Entry { Prefab = piecePrefab, Def = def ?? new PieceDef() });
      ContentModule.ApplyLive();
      return true;
    }

    /// <summary>The added build piece with that exact prefab name, null when there
    /// is none.</summary>
    public static GameObject Get(string name)
    {
      // Ordinal name match, returning the first listed prefab with that name.
      foreach (var e in List)
        if (e.Prefab != null && e.Prefab.name == name)
          return e.Prefab;
      return null;
    }
    internal static void InjectInto(ObjectDB db)
    {
      foreach (var e in List)
      {
        if (e.Prefab == null)
          continue;
        var piece = e.Prefab.GetComponent<Piece>();
        var def = e.Def;
        // Table names an item whose shared m_buildPieces is the menu the piece joins; any item
        // without one skips the piece.
        var tablePrefab = db.GetItemPrefab(def.Table);
        var tableItem = tablePrefab != null ? tablePrefab.GetComponent<ItemDrop>() : null;
        var menu = tableItem != null ? tableItem.m_itemData.m_shared.m_buildPieces : null;
        if (menu == null)
        {
          Log.WarnOnce("piecetable:" + e.Prefab.name, "Piece '" + e.Prefab.name + "': '" + def.Table + "' has no build menu; skipped.");
          continue;
        }
        // With no requirements given, the prefab keeps its own m_resources.
        if (def.Requirements != null && def.Requirements.Count > 0)
        {
          Piece.Requirement[] requirements;
          if (!Requirements.Resolve(def.Requirements, db, "piece '" + e.Prefab.name + "'", out requirements))
            continue;
          piece.m_resources = requirements;
        }
        // These settings are written onto the prefab's Piece component itself, so every instance
        // built from it sees them.
        if (!string.IsNullOrEmpty(def.CraftingStation))
        {
          var station = Prefabs.Find<CraftingStation>(def.CraftingStation);
          if (station == null)
          { Log.WarnOnce("piecestation:" + e.Prefab.name, "Piece '" + e.Prefab.name + "': station '" + def.CraftingStation + "' does not exist; skipped."); continue; }
          piece.m_craftingStation = station;
        }
        // Category is applied only when set, Name only when non-empty, and Description whenever it
        // is non-null, even when empty.
        if (def.Category != null)
          piece.m_category = def.Category.Value;
        if (!string.IsNullOrEmpty(def.Name))
          piece.m_name = def.Name;
        if (def.Description != null)
          piece.m_description = def.Description;
        // The menu gets the prefab only once, however often this runs.
        if (!menu.m_pieces.Contains(e.Prefab))
          menu.m_pieces.Add(e.Prefab);
      }
    }
  }

  /// <summary>
  /// Add fermenter, smelter and cooking station conversions. An input that a station
  /// already converts is left as it is.
  /// </summary>
  public static class Conversions
  {
    private enum Kind { Fermenter, Smelter, Cooking }
    /// <summary>
    /// Produced applies only to fermenters and CookTime only to cooking stations; the other kinds
    /// leave them at 0.
    /// </summary>
    private sealed class Def { public Kind Kind; public string Station, From, To; public int Produced; public float CookTime; }
    private static readonly List<Def> List = new List<Def>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AddFermenter(string from, string to, int producedItems = 6, string station = "fermenter")
    {
      // producedItems below 1 becomes 1; AddCooking likewise raises cookTime to at least 0.1.
      Add(new Def { Kind = Kind.Fermenter, Station = station, From = from, To = to, Produced = Math.Max(1, producedItems) }, Assembly.GetCallingAssembly());
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AddSmelter(string from, string to, string station = "smelter")
    {
      Add(new Def { Kind = Kind.Smelter, Station = station, From = from, To = to }, Assembly.GetCallingAssembly());
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AddCooking(string from, string to, float cookTime = 25f, string station = "piece_cookingstation")
    {
      Add(new Def { Kind = Kind.Cooking, Station = station, From = from, To = to, CookTime = Math.Max(0.1f, cookTime) }, Assembly.GetCallingAssembly());
    }
    private static void Add(Def d, Assembly owner)
    {
      if (string.IsNullOrEmpty(d.Station) || string.IsNullOrEmpty(d.From) || string.IsNullOrEmpty(d.To))
        throw new ArgumentException("station, from and to are required");
      // The record key joins station, input and output, e.g. AddSmelter("X", "Y") records
      // "smelter:X>Y"; it is recorded even when the conversion is already listed.
      ContentRegistry.Record(owner, ContentKind.Conversion, d.Station + ":" + d.From + ">" + d.To);
      foreach (var e in List)
        if (e.Kind == d.Kind && e.Station == d.Station && e.From == d.From && e.To == d.To) return;
      List.Add(d);
      ContentModule.ApplyLive();
    }
    /// <summary>Add the conversions to the station prefabs of the scene.</summary>
    internal static void InjectInto(ZNetScene scene)
    {
      foreach (var d in List)
      {
        // The station comes from the scene's prefabs; the items come from the object database, or
        // else from the mod's own prefabs.
        var station = scene.GetPrefab(d.Station);
        var from = Item(d.From);
        var to = Item(d.To);
        if (station == null || from == null || to == null)
        {
          // Only the first missing part is named, checked in the order station, input item, output
          // item.
          Log.WarnOnce("conv:" + d.Station + d.From + d.To, "Conversion " + d.From + " -> " + d.To + " at " + d.Station + ": " + (station == null ? "station" : from == null ? "input item" : "output item") + " not found; skipped.");
          continue;
        }
        switch (d.Kind)
        {
          case Kind.Fermenter:
            var f = station.GetComponent<Fermenter>();
            if (f == null) { NotAStation(d, "fermenter"); break; }
            // An existing conversion is found by the input's prefab name; a new one is appended
            // only when none exists.
            if (!AlreadyConverts(d, to, f.m_conversion.Find(c => c.m_from != null && c.m_from.name == from.name), c => c.m_to)) f.m_conversion.Add(new Fermenter.ItemConversion { m_from = from, m_to = to, m_producedItems = d.Produced });
            break;
          case Kind.Smelter:
            var s = station.GetComponent<Smelter>();
            if (s == null) { NotAStation(d, "smelter-type station"); break; }
            if (!AlreadyConverts(d, to, s.m_conversion.Find(c => c.m_from != null && c.m_from.name == from.name), c => c.m_to)) s.m_conversion.Add(new Smelter.ItemConversion { m_from = from, m_to = to });
            break;
          default:
            var cooking = station.GetComponent<CookingStation>();
            if (cooking == null) { NotAStation(d, "cooking station"); break; }
            if (!AlreadyConverts(d, to, cooking.m_conversion.Find(x => x.m_from != null && x.m_from.name == from.name), x => x.m_to)) cooking.m_conversion.Add(new CookingStation.ItemConversion { m_from = from, m_to = to, m_cookTime = d.CookTime });
            break;
        }
      }
    }
    private static void NotAStation(Def d, string kind)
    {
      Log.WarnOnce("conv-kind:" + d.Station + ":" + d.From, "Conversion " + d.From + " -> " + d.To + ": '" + d.Station + "' is not a " + kind + "; skipped.");
    }
    /// <summary>
    /// True whenever the station already converts this input. The warning is logged only when the
    /// existing output differs, so an identical conversion from an earlier injection is quietly
    /// treated as done.
    /// </summary>
    private static bool AlreadyConverts<T>(Def d, ItemDrop to, T existing, Func<T, ItemDrop> output) where T : class
    {
      if (existing == null)
        return false;
      var theirs = output(existing);
      if (theirs == null || theirs.name != to.name)
        Log.WarnOnce("conv-taken:" + d.Station + ":" + d.From, "Conversion " + d.From + " -> " + d.To + " at " + d.Station + ": " + d.From + " already converts to " + (theirs != null ? theirs.name : "nothing") + " there (the game or another mod); that one is kept.");
      return true;
    }
    private static ItemDrop Item(string name)
    {
      var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
      // Falling back to registered prefabs lets a conversion use a mod item, for instance one that
      // is itself the output of another conversion.
      if (prefab == null) prefab = Prefabs.Find(name);  // a mod's own item, conversions may chain through it
      return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
    }
  }

  /// <summary>
  /// Records what each plugin added, for the content offer and its fingerprint.
  /// </summary>
  internal static class ContentRegistry
  {
    /// <summary>Bumps on a new record only: a replay of the same record touches nothing.</summary>
    internal static int Version { get; private set; }
    /// <summary>
    /// Owner may be null; Snapshot reports such records as "asm:unknown".
    /// </summary>
    private struct Rec { public Assembly Owner; public ContentKind Kind; public string Name; }
    private static readonly List<Rec> Records = new List<Rec>();
    /// <summary>
    /// Keys join the assembly's full name, the kind as a number and the content name with newlines,
    /// so one owner can record the same name under different kinds.
    /// </summary>
    private static readonly HashSet<string> Keys = new HashSet<string>(StringComparer.Ordinal);

    internal static void Record(Assembly owner, ContentKind kind, string name)
    {
      // Empty names are never recorded and do not change Version.
      if (string.IsNullOrEmpty(name))
        return;
      if (!Keys.Add((owner == null ? "" : owner.FullName) + "\n" + ((byte)kind).ToString() + "\n" + name))
        return;
      Records.Add(new Rec { Owner = owner, Kind = kind, Name = name });
      Version++;
    }
    private static List<ContentEntry> _snapshot;
    private static int _snapshotVersion = -1;
    private static int _snapshotPlugins = -1;
    /// <summary>
    /// What the plugins added, with each owner resolved to a plugin guid.
    /// <para>Cached until a new record is made or the number of loaded plugins changes.</para>
    /// </summary>
    internal static List<ContentEntry> Snapshot()
    {
      // The plugin count is part of the cache check because OwnerGuid resolves owners against the
      // loaded plugins, which can change after a record is made.
      int plugins = BepInEx.Bootstrap.Chainloader.PluginInfos == null ? 0 : BepInEx.Bootstrap.Chainloader.PluginInfos.Count;
      if (_snapshot != null && _snapshotVersion == Version && _snapshotPlugins == plugins)
        return _snapshot;
      var owners = new Dictionary<Assembly, string>();
      var list = new List<ContentEntry>(Records.Count);
      foreach (var r in Records)
      {
        string owner;
        if (r.Owner == null) owner = "asm:unknown";
        else if (!owners.TryGetValue(r.Owner, out owner)) owners[r.Owner] = owner = OwnerGuid(r.Owner);
        list.Add(new ContentEntry(owner, r.Kind, r.Name));
      }
      _snapshot = list;
      // A rebuilt snapshot clears the hashes so Hashes recomputes them for the new list.
      _hashes = null;  // next caller recomputes: the cache must never be stale
      _snapshotVersion = Version;
      _snapshotPlugins = plugins;
      return list;
    }
    /// <summary>The content hashes of the current snapshot, computed once per snapshot.</summary>
    internal static ContentHashes Hashes()
    {
      // Snapshot runs first because a rebuild clears _hashes.
      var snapshot = Snapshot();
      if (_hashes == null)
        _hashes = ContentFingerprint.Compute(snapshot);
      return _hashes;
    }
    private static ContentHashes _hashes;

    /// <summary>
    /// The attribution guid for a registration: the BepInEx plugin loaded from the
    /// registering assembly, or a name made from the assembly when there is none.
    /// </summary>
    internal static string OwnerGuid(Assembly a)
    {
      // The library's own registrations get its fixed guid without searching the plugins.
      if (a == typeof(ContentRegistry).Assembly)
        return "dalsalix.obladex";
      var fromAssembly = new List<string>();
      var markedInAssembly = new List<string>();
      if (BepInEx.Bootstrap.Chainloader.PluginInfos != null)
        foreach (var info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
        {
          // Plugins without metadata or a live instance cannot be matched to an assembly and are
          // ignored.
          if (info == null || info.Metadata == null || info.Instance == null)
            continue;
          var type = info.Instance.GetType();
          if (type.Assembly != a)
            continue;
          fromAssembly.Add(info.Metadata.GUID);
          if (Attribute.GetCustomAttribute(type, typeof(ObladexModAttribute)) != null)
            markedInAssembly.Add(info.Metadata.GUID);
        }
      // one plugin owns the assembly
      if (fromAssembly.Count == 1) return fromAssembly[0];
      // several plugins in one assembly: the marked one when exactly one is marked
      if (markedInAssembly.Count == 1) return markedInAssembly[0];
      // otherwise the first by guid, or a name made from the assembly
      if (fromAssembly.Count > 0)
      { fromAssembly.Sort(StringComparer.Ordinal); return fromAssembly[0]; }
      // With no plugin from this assembly, the owner is made from its short name, e.g.
      // "asm:MyMod".
      return "asm:" + a.GetName().Name;
    }
  }

  public sealed class SkillDefinition
  {
    public string Identifier;
    public string Name;
    public UnityEngine.Sprite Icon;
    public string Description = "";
    /// <summary>
    /// Description starts empty and IncreaseStep starts at 1; the other fields start null.
    /// </summary>
    public float IncreaseStep = 1f;
  }
}
