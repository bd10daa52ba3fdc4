using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ObvoVia.MiningReach;

/// <summary>
/// Forme de la zone minée autour du point de frappe.
/// Ligne : Largeur blocs sur 1 bloc de profondeur (défaut).
/// Carre : Largeur blocs sur BaseWidth blocs de profondeur.
/// </summary>
public enum MiningAreaShape
{
    /// <summary>
    /// The declaration order fixes the values used by the config, so renaming or reordering changes
    /// saved settings.
    /// </summary>
    Ligne,
    Carre
}

/// <summary>
/// EVRIVIK Mining Reach : augmente la largeur de la zone minée autour du
/// point de frappe (+2 blocs par niveau, plafonné à 3 -> 7 blocs).
/// Les dégâts propres à chaque case proviennent de la patch
/// <see cref="MiningAreaPatch"/>.
/// </summary>
[BepInPlugin("evrivik.perk.miningreach", "EVRIVIK Perk - Portée de minage", "2.0.0")]
public class MiningReachPerk : PerkPlugin
{
    internal static ConfigEntry<int> BaseWidth = null!;
    internal static ConfigEntry<MiningAreaShape> Shape = null!;

    internal override PerkDefinition CreateDefinition() => new()
    {
        Type = (UpgradeType)102,
        Name = Text.Of("Portée de minage", "Mining Reach"),
        IconSource = UpgradeType.PickaxeDamage, // icône de repli
        BaseValue = 0f,
        MinRarity = TemporaryUpgradeRarity.Legendary,
        LegendaryDelta = 1f,
        DefaultMaxValue = 3f, // 3 niveaux -> 7 blocs
        FormatHud = v =>
        {
            var lv = Mathf.RoundToInt(v);
            // Each level adds one block on each side: level 0 gives BaseWidth, level 3 gives BaseWidth + 6.
            return $"{BaseWidth.Value + 2 * lv}";
        },
        FormatChoice = c =>
        {
            var lv = Mathf.RoundToInt(c.baseValue);
            var nextLv = Mathf.RoundToInt(c.resultValue);
            return $"{BaseWidth.Value + 2 * lv} -> {BaseWidth.Value + 2 * nextLv} " + Text.Pick("blocs de large", "blocks wide");
        }
    };

    protected override void BindConfig()
    {
        BaseWidth = Config.Bind("Zone", "BaseWidth", 1,
            new ConfigDescription("Largeur de base de la zone minée, avant les perks (1 = jeu normal).",
                new AcceptableValueList<int>(1, 3, 5, 7)));
        Shape = Config.Bind("Zone", "Shape", MiningAreaShape.Ligne,
            "Ligne = largeur sur 1 bloc de profondeur, Carre = BaseWidth blocs de profondeur.");
    }

    /// <summary>
    /// BaseWidth 1 at level 3 gives 1 + 6 = 7 blocks.
    /// </summary>
    public static int GetWidth() => BaseWidth.Value + 2 * Mathf.RoundToInt(Definition.GetValue());
}

/// <summary>
/// Étend chaque frappe du joueur aux blocs voisins de la zone via
/// ModifyTileDurability. Les frappes rejouées (ExtraHits), le mode Vanilla et
/// les frappes qui ne viennent pas du joueur sont ignorés ; seuls les blocs
/// minables sont touchés.
/// </summary>
[HarmonyPatch(typeof(BlockManager), nameof(BlockManager.ModifyTileDurability))]
internal static class MiningAreaPatch
{
    private static void Postfix(BlockManager __instance, Vector3Int position, int amount,
        Driller driller, Vector2 hitDirection)
    {
        // ExtraHits.Active marks the recursive calls below; without this check every extra hit
        // would spread again without end.
        if (ExtraHits.Active || EVRIVIKCommon.Vanilla.Active || !EVRIVIKCommon.Il2CppUtil.IsPlayer(driller))
            return;

        var width = MiningReachPerk.GetWidth();
        // In Carre mode the depth follows BaseWidth only; the perk levels widen the area but never
        // deepen it.
        var depth = MiningReachPerk.Shape.Value == MiningAreaShape.Carre ? MiningReachPerk.BaseWidth.Value : 1;

        if (width <= 1 && depth <= 1)
            return;

        var fwd = Mining.Forward(hitDirection);
        var side = Mining.Side(fwd);
        // Integer division: width 7 gives half 3, so s runs from -3 to 3, seven blocks.
        var half = width / 2;
        ExtraHits.Run(() =>
        {
            for (var f = 0; f < depth; f++)
                for (var s = -half; s <= half; s++)
                {
                    if (f == 0 && s == 0) continue; // le bloc d'origine, déjà touché
                    // Rows go forward from the hit block (f >= 0), never behind it.
                    var p = position + fwd * f + side * s;
                    if (Mining.IsMineable(__instance, p))
                        __instance.ModifyTileDurability(p, amount, driller, hitDirection);
                }
        });
    }
}
