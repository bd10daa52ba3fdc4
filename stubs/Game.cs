// Stand-in des classes du jeu (minage, upgrades, HUD) : juste ce que le mod patche ou lit.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public enum UpgradeType { PickaxeDamage }

public enum TemporaryUpgradeRarity { Common, Rare, Epic, Legendary }

public class TemporaryUpgradeScaling
{
    public UpgradeType upgradeType;
    public float commonDelta, rareDelta, epicDelta, legendaryDelta, maxValue;
}

public struct TemporaryUpgradeChoice
{
    public UpgradeType upgradeType;
    public TemporaryUpgradeRarity rarity;
    public float delta, baseValue, resultValue;
}

/// <summary>Les choix de level up et leur cumul.</summary>
public class TemporaryUpgradeManager : MonoBehaviour
{
    public static TemporaryUpgradeManager? Instance;
    public List<TemporaryUpgradeScaling> _temporaryScalings = new();
    private readonly List<TemporaryUpgradeChoice> _taken = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float CalculateTemporaryDelta(UpgradeType upgradeType, TemporaryUpgradeRarity rarity)
    {
        var s = _temporaryScalings.Find(x => x.upgradeType == upgradeType);
        return s == null ? 0f : rarity switch
        {
            TemporaryUpgradeRarity.Common => s.commonDelta,
            TemporaryUpgradeRarity.Rare => s.rareDelta,
            TemporaryUpgradeRarity.Epic => s.epicDelta,
            _ => s.legendaryDelta
        };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTemporaryUpgradeTypeUnlocked(UpgradeType upgradeType) =>
        _temporaryScalings.Exists(x => x.upgradeType == upgradeType);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TemporaryUpgradeChoice CreateChoice(UpgradeType type, TemporaryUpgradeRarity rarity)
    {
        var choice = new TemporaryUpgradeChoice
        {
            upgradeType = type, rarity = rarity,
            baseValue = UpgradeManager.Instance!.GetValue(type), delta = CalculateTemporaryDelta(type, rarity)
        };
        choice.resultValue = choice.baseValue + choice.delta;
        return choice;
    }

    public float ApplyToValue(UpgradeType type, float value) =>
        value + _taken.Where(c => c.upgradeType == type).Sum(c => c.delta);

    /// <summary>Le joueur prend le choix ; la liste des stats est rafraîchie.</summary>
    public void ApplyChoice(TemporaryUpgradeChoice choice)
    {
        _taken.Add(choice);
        PlayerStatsHUD.Instance?.Refresh();
    }
}

public class UpgradeManager : MonoBehaviour
{
    public static UpgradeManager? Instance;

    public UpgradeManager() => Instance = this;

    /// <summary>Valeur d'un upgrade permanent : aucun n'est acheté ici.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetValue(UpgradeType type) => 0f;
}

public class SpriteManager : MonoBehaviour
{
    public static SpriteManager? Instance;
    private readonly Dictionary<(UpgradeType, TemporaryUpgradeRarity), Sprite> _icons = new();

    public SpriteManager() => Instance = this;

    public Sprite GetTemporaryUpgradeIcon(UpgradeType type, TemporaryUpgradeRarity rarity)
    {
        if (!_icons.TryGetValue((type, rarity), out var sprite))
        {
            sprite = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            sprite.name = $"jeu:{type}/{rarity}";
            _icons[(type, rarity)] = sprite;
        }
        return sprite;
    }
}

public class StatLineUI : MonoBehaviour
{
    public Sprite? icon { get; private set; }
    public string text { get; private set; } = "";
    public bool visible { get; private set; } = true;

    public void Set(Sprite? icon, string text) => (this.icon, this.text) = (icon, text);
    public void SetVisible(bool visible) => this.visible = visible;
}

/// <summary>La liste des stats à gauche de l'écran.</summary>
public class PlayerStatsHUD : MonoBehaviour
{
    public static PlayerStatsHUD? Instance;
    public StatLineUI? playerStatPrefab = new();
    public Transform? statsContainer = new();

    public PlayerStatsHUD() => Instance = this;

    /// <summary>Les lignes du jeu lui-même ne sont pas simulées.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Refresh()
    {
    }
}

/// <summary>Une carte de choix de level up.</summary>
public class TemporaryUpgradeChoiceLine : MonoBehaviour
{
    public TemporaryUpgradeChoice choice;
    public TextMeshProUGUI? titleText = new(), valueText = new();
    public Image? upgradeIcon = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(TemporaryUpgradeChoice choice)
    {
        this.choice = choice;
        upgradeIcon!.sprite = SpriteManager.Instance?.GetTemporaryUpgradeIcon(choice.upgradeType, choice.rarity);
        valueText!.text = $"{choice.baseValue} -> {choice.resultValue}";
        RefreshLocalizedTexts();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshLocalizedTexts() => titleText!.text = choice.upgradeType.ToString();
}

public class Tile
{
    public int durability;
    public bool unbreakable;
}

/// <summary>La grille des blocs du monde.</summary>
public class BlockManager : MonoBehaviour
{
    public readonly Dictionary<Vector3Int, Tile> tiles = new();

    public Tile? GetTile(Vector3Int position) => tiles.GetValueOrDefault(position);

    /// <summary>Frappe : la durabilité baisse de amount, le bloc disparaît à 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyTileDurability(Vector3Int position, int amount, Driller driller, Vector2 hitDirection)
    {
        if (!tiles.TryGetValue(position, out var tile))
            return;
        tile.durability -= amount;
        if (tile.durability <= 0)
            tiles.Remove(position);
    }
}

public class Driller : MonoBehaviour
{
    /// <summary>La foreuse du joueur.</summary>
    public static Driller? Player;
}
