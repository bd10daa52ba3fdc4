/*
 * Provides the shared base for perk plugins. Load builds the subclass's PerkDefinition, keeps it
 * with the config and log in static fields, binds the common and per-rarity config entries, loads
 * the embedded icons, then applies the Harmony patches from the concrete plugin's assembly. The
 * patch classes then hook the game's upgrade managers: they register the perk's scaling and
 * replace its per-rarity gain. They also decide whether it is offered, raise a low drawn rarity,
 * compute its capped value, and draw its icon, texts and HUD line. Every patch reads the static
 * Definition, so Load must have run before any patched game method fires.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ObvoVia;

/// <summary>
/// Socle des plugins "perk" EVRIVIK : chaque plugin décrit sa perk via
/// <see cref="PerkDefinition"/>, et cette classe se charge du reste
/// (Harmony, config, icônes, HUD, choix de level up).
/// </summary>
public abstract class PerkPlugin : BasePlugin
{
    /// <summary>
    /// Assigned once in Load; every patch compares against Definition.Type, so it holds null until
    /// then.
    /// </summary>
    internal static PerkDefinition Definition = null!;

    // Remplies au chargement (Load), juste avant l'init Harmony.
    internal static readonly Dictionary<TemporaryUpgradeRarity, ConfigEntry<float>> Deltas = new();
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<float> MaxValue = null!;
    internal static ConfigEntry<bool> ShowInHud = null!;

    internal static ConfigFile PerkConfig = null!;
    internal static ManualLogSource PerkLog = null!;

    internal abstract PerkDefinition CreateDefinition();

    /// <summary>Le type d'upgrade de la perk.</summary>
    public UpgradeType PerkType => Definition.Type;

    /// <summary>Le nom (non localisé) de la perk.</summary>
    public string PerkName => Definition.Name.ToString();

    /// <summary>Config spécifique à la perk (la config commune est déjà liée).</summary>
    protected virtual void BindConfig()
    {
    }

    public override void Load()
    {
        // Must come first: the config bindings below and every later patch read fields of the
        // definition.
        Definition = CreateDefinition();
        PerkConfig = Config;
        PerkLog = Log;

        var name = Definition.Name.Fr;
        Enabled = Config.Bind("Perk", "Enabled", true, $"Ajoute la perk {name} aux choix de level up.");
        MaxValue = Config.Bind("Perk", "MaxValue", Definition.DefaultMaxValue,
            "Plafond de la valeur cumulée (0 = pas de plafond). Plafond atteint : la perk n'est plus proposée.");
        // ShowInHud is bound only when a HUD formatter exists; PerkHudPatch.Refresh returns before
        // reading it when FormatHud is null.
        if (Definition.FormatHud != null)
            ShowInHud = Config.Bind("Perk", "ShowInHud", true,
                "Affiche le bonus cumulé dans la liste des stats (à gauche de l'écran) dès que la perk est prise.");

        // Indexed by the rarity's integer value, so this array's order must match the enum's
        // values, Common first and Legendary last.
        var fallback = new[] { Definition.CommonDelta, Definition.RareDelta, Definition.EpicDelta, Definition.LegendaryDelta };
        foreach (TemporaryUpgradeRarity rarity in System.Enum.GetValues(typeof(TemporaryUpgradeRarity)))
        {
            // Rarities below MinRarity get no config entry because GetDelta raises them to
            // MinRarity; with MinRarity Legendary, only "Rarete/Legendary" is bound.
            if (rarity < Definition.MinRarity)
                continue;
            Deltas[rarity] = Config.Bind("Rarete", rarity.ToString(), fallback[(int)rarity],
                $"Gain par perk {rarity}.");
        }
        BindConfig();

        PerkIcons.Load(GetType().Assembly, Log);

        // PatchAll scans the concrete plugin's assembly, so only patch classes compiled into that
        // assembly are applied.
        new Harmony(EVRIVIKCommon.Il2CppUtil.Guid(this)).PatchAll(GetType().Assembly);
        Log.LogInfo($"Perk {name} chargée");
    }

    /// <summary>Gain d'une perk de cette rareté (jamais sous la rareté minimum).</summary>
    internal static float GetDelta(TemporaryUpgradeRarity rarity)
    {
        // With MinRarity Legendary, a Common request reads the Legendary entry.
        if (rarity < Definition.MinRarity)
            rarity = Definition.MinRarity;
        // Falls back to 0 when no entry was bound for the rarity.
        return Deltas.TryGetValue(rarity, out var entry) && entry != null ? entry.Value : 0f;
    }

    /// <summary>
    /// A MaxValue of 0 or below disables the cap; with MaxValue 3, a value of 4 becomes 3.
    /// </summary>
    internal static float Cap(float value) =>
        MaxValue.Value > 0f ? Mathf.Min(value, MaxValue.Value) : value;

    /// <summary>
    /// The small tolerance lets a float sum such as 2.99995 count as reaching a cap of 3; once
    /// capped, PerkUnlockPatch stops offering the perk.
    /// </summary>
    internal static bool IsCapped => MaxValue.Value > 0f && Definition.GetValue() >= MaxValue.Value - 0.0001f;
}

/// <summary>Icônes de la perk, fournies avec le mod (lues depuis les ressources embarquées).</summary>
internal static class PerkIcons
{
    private static readonly Dictionary<TemporaryUpgradeRarity, Sprite> Sprites = new();
    private static Sprite? _default;

    /// <summary>
    /// Loads a default icon plus an optional icon for each rarity; an exception stops the loop and
    /// keeps whatever loaded before it, and Get falls back for the rest.
    /// </summary>
    public static void Load(Assembly assembly, ManualLogSource log)
    {
        try
        {
            _default = LoadSprite(assembly, "icons/icon.png");
            foreach (TemporaryUpgradeRarity rarity in System.Enum.GetValues(typeof(TemporaryUpgradeRarity)))
            {
                // For Legendary the resource looked up is "icons/icon_legendary.png"; a missing
                // resource yields null and is simply not stored.
                var sprite = LoadSprite(assembly, "icons/icon_" + rarity.ToString().ToLowerInvariant() + ".png");
                if (sprite != null)
                    Sprites[rarity] = sprite;
            }
        }
        catch (System.Exception ex)
        {
            log.LogWarning($"Icônes de perk non chargées ({ex.Message}) : icône empruntée utilisée");
        }
    }

    /// <summary>Icône de la perk pour une rareté donnée.</summary>
    public static Sprite? Get(TemporaryUpgradeRarity rarity)
    {
        // Lookup order: rarity-specific icon, then the mod's default icon, then the game's icon
        // for IconSource at that rarity, or null without a SpriteManager.
        if (Sprites.TryGetValue(rarity, out var sprite))
            return sprite;
        if (_default != null)
            return _default;
        // Repli : icône du jeu empruntée.
        return SpriteManager.Instance != null
            ? SpriteManager.Instance.GetTemporaryUpgradeIcon(PerkPlugin.Definition.IconSource, rarity)
            : null;
    }

    private static Sprite? LoadSprite(Assembly assembly, string resource)
    {
        using var stream = assembly.GetManifestResourceStream(resource);
        if (stream == null)
            return null;
        var bytes = new byte[stream.Length];
        stream.Read(bytes, 0, bytes.Length);
        var tex = EVRIVIKCommon.PngLoader.LoadTexture(bytes);
        // HideAndDontSave keeps the texture and sprite out of the hierarchy and out of Unity's
        // unused-asset unloading.
        tex.hideFlags = HideFlags.HideAndDontSave;
        // The sprite covers the whole texture with its pivot at the centre.
        var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }
}

/// <summary>Affichage de la valeur cumulée dans la liste des stats (à gauche de l'écran).</summary>
[HarmonyPatch(typeof(PlayerStatsHUD), nameof(PlayerStatsHUD.Refresh))]
internal static class PerkHudPatch
{
    /// <summary>
    /// One cached stat line, tied to the HUD whose instance id is stored in _hudId; another HUD
    /// instance gets a fresh line.
    /// </summary>
    private static StatLineUI? _line;
    private static int _hudId;

    private static void Postfix(PlayerStatsHUD __instance) =>
        EVRIVIKCommon.Safe.Run($"Perk {PerkPlugin.Definition.Name.Fr} stats", () => Refresh(__instance));

    /// <summary>Met à jour la ligne sans attendre le prochain Refresh.</summary>
    internal static void Refresh()
    {
        if (PlayerStatsHUD.Instance != null)
            EVRIVIKCommon.Safe.Run($"Perk {PerkPlugin.Definition.Name.Fr} stats", () => Refresh(PlayerStatsHUD.Instance));
    }

    private static void Refresh(PlayerStatsHUD hud)
    {
        var def = PerkPlugin.Definition;
        if (def.FormatHud == null || hud.playerStatPrefab == null)
            return;

        var value = def.GetValue();
        // Shown only when enabled and the value exceeds the base by the tolerance; with BaseValue
        // 0, a value of 0 keeps the line hidden.
        var show = PerkPlugin.Enabled.Value && PerkPlugin.ShowInHud.Value &&
                   value > def.BaseValue + 0.0001f;
        var hudId = hud.GetInstanceID();
        if (_line == null || _hudId != hudId)
        {
            // No line is created before the perk is taken; once created it is kept and toggled
            // with SetVisible instead of being destroyed.
            if (!show) return; // pas créée tant que la perk n'est pas prise
            var container = hud.statsContainer != null ? hud.statsContainer : hud.transform;
            _line = Object.Instantiate(hud.playerStatPrefab, container);
            _line.name = $"PlayerStat_EVRIVIK_{(int)def.Type}";
            _hudId = hudId;
        }

        if (show)
            _line.Set(PerkIcons.Get(def.MinRarity), def.FormatHud(value));
        _line.SetVisible(show);
    }
}

/// <summary>
/// Référence la perk dans l'UpgradeManager à chaque Awake (une seule fois
/// par liste).
/// </summary>
[HarmonyPatch(typeof(TemporaryUpgradeManager), nameof(TemporaryUpgradeManager.Awake))]
internal static class PerkRegisterPatch
{
    private static void Postfix(TemporaryUpgradeManager __instance) =>
        EVRIVIKCommon.Safe.Run($"Perk {PerkPlugin.Definition.Name.Fr} ajout", () => Register(__instance));

    private static void Register(TemporaryUpgradeManager manager)
    {
        // Registration is idempotent per list: if this type already has an entry, nothing is
        // added, so repeated Awake calls do not duplicate it.
        var list = manager._temporaryScalings;
        for (var i = 0; i < list.Count; i++)
            if (list[i].upgradeType == PerkPlugin.Definition.Type)
                return;

        // The deltas and cap are copied from config at this moment; PerkDeltaPatch still reads the
        // config each time a delta is calculated.
        list.Add(new TemporaryUpgradeScaling
        {
            upgradeType = PerkPlugin.Definition.Type,
            commonDelta = PerkPlugin.GetDelta(TemporaryUpgradeRarity.Common),
            rareDelta = PerkPlugin.GetDelta(TemporaryUpgradeRarity.Rare),
            epicDelta = PerkPlugin.GetDelta(TemporaryUpgradeRarity.Epic),
            legendaryDelta = PerkPlugin.GetDelta(TemporaryUpgradeRarity.Legendary),
            maxValue = PerkPlugin.MaxValue.Value
        });
    }
}

/// <summary>Gain par level up, selon la config (jamais sous la rareté minimum de la perk).</summary>
[HarmonyPatch(typeof(TemporaryUpgradeManager), nameof(TemporaryUpgradeManager.CalculateTemporaryDelta))]
internal static class PerkDeltaPatch
{
    /// <summary>
    /// Returning true lets the game's own calculation run for every other upgrade type.
    /// </summary>
    private static bool Prefix(UpgradeType upgradeType, TemporaryUpgradeRarity rarity, ref float __result)
    {
        if (upgradeType != PerkPlugin.Definition.Type)
            return true;

        var delta = 0f;
        // When Safe.Prefix yields false, the configured delta becomes the result and the original
        // is skipped; otherwise the game computes the delta itself.
        var runOriginal = EVRIVIKCommon.Safe.Prefix($"Perk {PerkPlugin.Definition.Name.Fr} valeur", () =>
        {
            delta = PerkPlugin.GetDelta(rarity);
            return false;
        });
        if (!runOriginal)
            __result = delta;
        return runOriginal;
    }
}

/// <summary>Proposée (ou non) selon la config, le plafond et le mode Vanilla.</summary>
[HarmonyPatch(typeof(TemporaryUpgradeManager), nameof(TemporaryUpgradeManager.IsTemporaryUpgradeTypeUnlocked))]
internal static class PerkUnlockPatch
{
    private static void Postfix(UpgradeType upgradeType, ref bool __result)
    {
        // Replaces the game's answer for this type entirely: offered only when enabled, not capped
        // and not in Vanilla mode.
        if (upgradeType == PerkPlugin.Definition.Type)
            __result = PerkPlugin.Enabled.Value && !PerkPlugin.IsCapped && !EVRIVIKCommon.Vanilla.Active;
    }
}

/// <summary>Rareté minimum de la perk : relève le tirage du jeu.</summary>
[HarmonyPatch(typeof(TemporaryUpgradeManager), nameof(TemporaryUpgradeManager.CreateChoice))]
internal static class PerkMinRarityPatch
{
    private static void Postfix(ref TemporaryUpgradeChoice __result)
    {
        // Only this perk's choices drawn below MinRarity change; a Rare draw with MinRarity
        // Legendary becomes Legendary, its delta is re-read, and base 2 plus delta 1 under
        // MaxValue 3 gives a resultValue of 3.
        if (__result.upgradeType != PerkPlugin.Definition.Type ||
            __result.rarity >= PerkPlugin.Definition.MinRarity)
            return;

        __result.rarity = PerkPlugin.Definition.MinRarity;
        __result.delta = PerkPlugin.GetDelta(__result.rarity);
        __result.resultValue = PerkPlugin.Cap(__result.baseValue + __result.delta);
    }
}

/// <summary>Valeur de la perk : valeur de base + cumul des levels up, plafonné.</summary>
[HarmonyPatch(typeof(UpgradeManager), nameof(UpgradeManager.GetValue))]
internal static class PerkValuePatch
{
    private static void Postfix(UpgradeType type, ref float __result)
    {
        if (type != PerkPlugin.Definition.Type) return;

        // In Vanilla mode the perk reports its base value whatever level ups were taken.
        if (EVRIVIKCommon.Vanilla.Active) // valeur de base
        {
            __result = PerkPlugin.Definition.BaseValue;
            return;
        }
        var cumul = 0f;
        if (TemporaryUpgradeManager.Instance != null)
        {
            // Applying the upgrades to 0 isolates the accumulated bonus; negatives clamp to 0 and
            // sums of 0.01 or less count as none, so BaseValue 0 with a cumul of 2 yields 2 before
            // the cap.
            cumul = Mathf.Max(0f, TemporaryUpgradeManager.Instance.ApplyToValue(type, 0f));
            if (cumul <= 0.01f) cumul = 0f;
        }
        __result = PerkPlugin.Cap(PerkPlugin.Definition.BaseValue + cumul);
    }
}

/// <summary>Titre et "Gain :" corrigés pour la perk.</summary>
[HarmonyPatch(typeof(TemporaryUpgradeChoiceLine), nameof(TemporaryUpgradeChoiceLine.RefreshLocalizedTexts))]
internal static class PerkTitlePatch
{
    private static void Postfix(TemporaryUpgradeChoiceLine __instance)
    {
        var choice = __instance.choice;
        if (choice.upgradeType != PerkPlugin.Definition.Type) return;

        if (__instance.titleText != null)
            __instance.titleText.text = PerkPlugin.Definition.Name.ToString();
        if (__instance.valueText != null)
            __instance.valueText.text = FormatCapped(choice);
    }

    internal static string FormatCapped(TemporaryUpgradeChoice choice)
    {
        // Capping before formatting keeps the shown next value at or below MaxValue even when the
        // game's resultValue exceeds it.
        choice.resultValue = PerkPlugin.Cap(choice.resultValue);
        return PerkPlugin.Definition.FormatChoice(choice);
    }
}

/// <summary>Icône de la perk et "Gain" corrigé aussi au moment de l'affichage.</summary>
[HarmonyPatch(typeof(TemporaryUpgradeChoiceLine), nameof(TemporaryUpgradeChoiceLine.Init))]
internal static class PerkLinePatch
{
    /// <summary>
    /// Init sets the rarity icon and the same capped gain text as RefreshLocalizedTexts, so the
    /// line is right both when first shown and after its texts are refreshed.
    /// </summary>
    private static void Postfix(TemporaryUpgradeChoiceLine __instance)
    {
        var choice = __instance.choice;
        if (choice.upgradeType != PerkPlugin.Definition.Type)
            return;

        if (__instance.upgradeIcon != null)
            __instance.upgradeIcon.sprite = PerkIcons.Get(choice.rarity);
        if (__instance.valueText != null)
            __instance.valueText.text = PerkTitlePatch.FormatCapped(choice);
    }
}
