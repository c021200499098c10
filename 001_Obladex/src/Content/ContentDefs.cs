/*
 * The definitions a mod fills in for Recipes.Add, Items.Add and Pieces.Add: items and stations are
 * named by prefab name and resolved when the content is put into the game's tables. Defaults are
 * the game's own: one of the item, enabled, station level 1, each cost once and recovered.
 */
using System.Collections.Generic;

namespace Obladex.Content
{
  /// <summary>
  /// A recipe by names. Item is required; Name defaults to "Recipe_" + Item.
  /// </summary>
  public sealed class RecipeDef
  {
    public string Name;
    /// <summary>Prefab name of the item the recipe makes.</summary>
    public string Item;
    public int Amount = 1;
    public bool Enabled = true;
    /// <summary>Prefab name of the crafting station; empty crafts without one.</summary>
    public string CraftingStation;
    public string RepairStation;
    public int MinStationLevel = 1;
    public bool RequireOnlyOneIngredient;
    public float QualityResultAmountMultiplier = 1f;
    public int ListSortWeight = 100;
    public List<RequirementDef> Requirements = new List<RequirementDef>();
  }

  /// <summary>
  /// One cost of a recipe or piece, by the item's prefab name.
  /// </summary>
  public sealed class RequirementDef
  {
    public string Item;
    public int Amount = 1;
    public int AmountPerLevel = 1;
    public bool Recover = true;
  }

  /// <summary>
  /// Where a build piece goes and what it costs. Table names the tool item whose build menu takes
  /// the piece; fields left null or empty keep the prefab's own values.
  /// </summary>
  public sealed class PieceDef
  {
    public string Table = "Hammer";
    public string Name;
    public string Description;
    public Piece.PieceCategory? Category;
    /// <summary>Prefab name of the station the piece needs nearby.</summary>
    public string CraftingStation;
    public List<RequirementDef> Requirements = new List<RequirementDef>();
  }
}
