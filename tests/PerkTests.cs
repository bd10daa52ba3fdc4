/*
 * Exercises the MiningReach perk against the stub game and engine. A static constructor writes a
 * config with MaxValue 5, loads the plugin once through Host.Load and keeps the bound value. Each
 * instance constructor then resets the perk's config entries, the Vanilla flag and the UI culture,
 * and starts a new game with Host.StartGame. Take creates and applies a Common choice, Card builds
 * a choice card, and Strike hits (4, 4) and returns every tile left with durability below 2.
 * Assertions on the stub world, HUD and cards check offering, capping, labels and the area each
 * hit covers.
 */
using System.Globalization;
using ObvoVia.Example;
using ObvoVia.MiningReach;
using UnityEngine;
using Xunit;

namespace ObvoVia.Tests;

/// <summary>Une seule classe : le plug-in et ses patchs sont chargés une fois par processus.</summary>
public class PerkTests
{
    private const string Cfg = "BepInEx/config/evrivik.perk.miningreach.cfg";
    /// <summary>
    /// This is cast to a value the stub enum does not declare, and the tests find it registered as
    /// the perk's type.
    /// </summary>
    private static readonly UpgradeType Reach = (UpgradeType)102;
    private static readonly Vector3Int At = new(4, 4, 0);
    /// <summary>
    /// It is taken in the static constructor, before any instance constructor resets MaxValue to 3,
    /// so it holds what the file gave.
    /// </summary>
    private static readonly float MaxValueRead;

    private readonly TemporaryUpgradeManager _upgrades;

    static PerkTests()
    {
        Directory.CreateDirectory("BepInEx/config");
        // The file is written before Host.Load so the bind reads 5 instead of the default.
        File.WriteAllText(Cfg, "[Perk]\nMaxValue = 5\n");
        Host.Load(typeof(MiningReachPerk).Assembly);
        MaxValueRead = PerkPlugin.MaxValue.Value;
        Driller.Player = new Driller();
    }

    public PerkTests()
    {
        // Config entries and the Vanilla flag are static, so each test starts by putting them back
        // to known values.
        PerkPlugin.Enabled.Value = true;
        PerkPlugin.ShowInHud.Value = true;
        PerkPlugin.MaxValue.Value = 3;
        MiningReachPerk.BaseWidth.Value = 1;
        MiningReachPerk.Shape.Value = MiningAreaShape.Ligne;
        EVRIVIKCommon.Vanilla.Active = false;
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        _upgrades = Host.StartGame();
    }

    private TemporaryUpgradeChoice Take()
    {
        var choice = _upgrades.CreateChoice(Reach, TemporaryUpgradeRarity.Common);
        _upgrades.ApplyChoice(choice);
        return choice;
    }

    private static TemporaryUpgradeChoiceLine Card(TemporaryUpgradeChoice choice)
    {
        var card = new TemporaryUpgradeChoiceLine();
        card.Init(choice);
        return card;
    }

    /// <summary>Les cases entamées par une frappe en (4, 4).</summary>
    private static HashSet<Vector3Int> Strike(Driller driller, Vector2 hitDirection, BlockManager? world = null)
    {
        world ??= Host.World();
        world.ModifyTileDurability(At, 1, driller, hitDirection);
        return world.tiles.Where(t => t.Value.durability < 2).Select(t => t.Key).ToHashSet();
    }

    [Fact]
    public void ConfigFileIsBoundAndReadBack()
    {
        Assert.Equal(5f, MaxValueRead);
        var text = File.ReadAllText(Cfg);
        Assert.Contains("MaxValue = 5", text);
        Assert.Contains("[Zone]", text);
        Assert.Contains("Shape = Ligne", text);
    }

    [Fact]
    public void TwoAwakesRegisterThePerkOnce()
    {
        _upgrades.Awake();
        Assert.Single(_upgrades._temporaryScalings, s => s.upgradeType == Reach);
    }

    [Fact]
    public void PerkIsOfferedUnlessDisabledCappedOrVanilla()
    {
        Assert.True(_upgrades.IsTemporaryUpgradeTypeUnlocked(Reach));
        PerkPlugin.Enabled.Value = false;
        Assert.False(_upgrades.IsTemporaryUpgradeTypeUnlocked(Reach));
        PerkPlugin.Enabled.Value = true;
        EVRIVIKCommon.Vanilla.Active = true;
        Assert.False(_upgrades.IsTemporaryUpgradeTypeUnlocked(Reach));
        EVRIVIKCommon.Vanilla.Active = false;
        PerkPlugin.MaxValue.Value = 1;
        Take();
        // With MaxValue 1, one level reaches the cap, so the perk stops being offered.
        Assert.False(_upgrades.IsTemporaryUpgradeTypeUnlocked(Reach));
    }

    [Fact]
    public void CommonRollIsRaisedToLegendaryWithCappedResult()
    {
        PerkPlugin.MaxValue.Value = 0.5f;
        var choice = _upgrades.CreateChoice(Reach, TemporaryUpgradeRarity.Common);
        Assert.Equal(TemporaryUpgradeRarity.Legendary, choice.rarity);
        Assert.Equal(1f, choice.delta);
        // Delta stays 1 while the result is clamped to the 0.5 cap.
        Assert.Equal(0.5f, choice.resultValue);
    }

    [Fact]
    public void CardShowsTitleWidthAndEmbeddedIcon()
    {
        var card = Card(_upgrades.CreateChoice(Reach, TemporaryUpgradeRarity.Common));
        Assert.Equal("Mining Reach", card.titleText!.text);
        // Width is BaseWidth plus two per level: 1 at zero levels, 3 after this one.
        Assert.Equal("1 -> 3 blocks wide", card.valueText!.text);
        Assert.Equal("", card.upgradeIcon!.sprite!.name); // pas l'icône "jeu:..." du SpriteManager

        // The culture is read when Init runs, so the card is initialised again.
        CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
        card.Init(card.choice);
        Assert.Equal("Portée de minage", card.titleText.text);
        Assert.Equal("1 -> 3 blocs de large", card.valueText.text);
    }

    [Fact]
    public void ValueIsBasePlusLevelsCappedAndBaseUnderVanilla()
    {
        Take();
        Take();
        Assert.Equal(2f, UpgradeManager.Instance!.GetValue(Reach));
        PerkPlugin.MaxValue.Value = 1;
        // Two levels give 2 under cap 3; lowering the cap to 1 clamps the same levels to 1, and
        // Vanilla drops back to base 0.
        Assert.Equal(1f, UpgradeManager.Instance.GetValue(Reach));
        EVRIVIKCommon.Vanilla.Active = true;
        Assert.Equal(0f, UpgradeManager.Instance.GetValue(Reach));
    }

    [Fact]
    public void HudLineAppearsOnceTakenAndHidesWhenDisabled()
    {
        var hud = PlayerStatsHUD.Instance!;
        hud.Refresh();
        Assert.Empty(hud.statsContainer!.children);
        Take();
        var line = Assert.IsType<StatLineUI>(Assert.Single(hud.statsContainer.children));
        Assert.Equal("3", line.text);
        Assert.True(line.visible);
        PerkPlugin.Enabled.Value = false;
        hud.Refresh();
        Assert.False(line.visible);
    }

    [Fact]
    public void PlayerHitSpreadsAcrossTheHitDirection()
    {
        Take();
        // A hit along +x spreads along y: width 3 covers y 3 to 5.
        Assert.Equal(new HashSet<Vector3Int> { new(4, 3, 0), At, new(4, 5, 0) }, Strike(Driller.Player!, new Vector2(1, 0)));
    }

    [Fact]
    public void SquareGoesBaseWidthAheadNeverBehind()
    {
        MiningReachPerk.BaseWidth.Value = 3;
        MiningReachPerk.Shape.Value = MiningAreaShape.Carre;
        var hit = Strike(Driller.Player!, new Vector2(-1, 0));
        Assert.Equal(9, hit.Count);
        // Facing -x, the 3×3 square spans x 4 back to 2, ahead of the strike, never x 5 behind it.
        Assert.All(hit, p => Assert.InRange(p.x, 2, 4));
    }

    [Fact]
    public void OtherDrillerVanillaUnbreakableAndEmptyAreLeftAlone()
    {
        Take();
        Take();
        Take();
        // Three levels have no effect for a driller that is not Driller.Player.
        Assert.Equal([At], Strike(new Driller(), new Vector2(1, 0)));
        EVRIVIKCommon.Vanilla.Active = true;
        Assert.Equal([At], Strike(Driller.Player!, new Vector2(1, 0)));
        EVRIVIKCommon.Vanilla.Active = false;

        var world = Host.World();
        world.tiles.Remove(new Vector3Int(4, 6, 0));
        var hit = Strike(Driller.Player!, new Vector2(1, 0), world);
        Assert.Equal(5, hit.Count); // 7 de large, moins l'incassable (4, 2) et la case vide (4, 6)
        Assert.Equal(2, world.tiles[new Vector3Int(4, 2, 0)].durability);
        // An emptied cell is not mineable, which is why it drops out of the count.
        Assert.False(Mining.IsMineable(world, new Vector3Int(4, 6, 0)));
    }

    [Fact]
    public void BaseWidthShowsOnCardAndHud()
    {
        MiningReachPerk.BaseWidth.Value = 3;
        Assert.Equal("3 -> 5 blocks wide", Card(Take()).valueText!.text);
        // One level on BaseWidth 3 gives 3 + 2 = 5, shown on both card and HUD.
        Assert.Equal(5, MiningReachPerk.GetWidth());
        Assert.Equal("5", Assert.IsType<StatLineUI>(Assert.Single(PlayerStatsHUD.Instance!.statsContainer!.children)).text);
    }
}
