// Joue le côté du jeu : N level up (1er argument), puis une frappe dans la direction des 2e et 3e.
using System.Globalization;
using System.Reflection;
using ObvoVia;
using ObvoVia.Example;
using UnityEngine;

// Throws on a non-numeric argument; zero or less runs no level.
var levels = args.Length > 0 ? int.Parse(args[0]) : 1;
// Invariant culture parses 0.5 alike on every locale; without both components the strike points
// along +x.
var hit = args.Length > 2
    ? new Vector2(float.Parse(args[1], CultureInfo.InvariantCulture), float.Parse(args[2], CultureInfo.InvariantCulture))
    : new Vector2(1, 0);

var perk = Host.Load(Assembly.Load("MiningReach"));
var upgrades = Host.StartGame();
for (var i = 1; i <= levels; i++)
{
    if (!upgrades.IsTemporaryUpgradeTypeUnlocked(perk.PerkType))
    {
        Console.WriteLine($"Niveau {i} : {perk.PerkName} n'est pas proposée");
        continue;
    }
    var card = new TemporaryUpgradeChoiceLine();
    card.Init(upgrades.CreateChoice(perk.PerkType, TemporaryUpgradeRarity.Common));
    var icon = card.upgradeIcon!.sprite;
    Console.WriteLine($"Niveau {i} : carte {card.choice.rarity} « {card.titleText!.text} » {card.valueText!.text}, icône "
                      + (icon == null ? "aucune" : icon.name == "" ? "du mod" : icon.name));
    // Applying refreshes the HUD, so the lines listed next include this level.
    upgrades.ApplyChoice(card.choice);
    foreach (var line in PlayerStatsHUD.Instance!.statsContainer!.children.OfType<StatLineUI>())
        Console.WriteLine($"  HUD : {line.text} ({(line.visible ? "visible" : "cachée")})");
}

var at = new Vector3Int(4, 4, 0);
// The second driller is not Driller.Player, to show a strike by anyone else.
Strike("du joueur", Driller.Player = new Driller());
Strike("d'une autre foreuse", new Driller());

// Les cases autour de la frappe, avant puis après : # bloc, + entamé, . vide, X incassable.
void Strike(string who, Driller driller)
{
    var world = Host.World();
    // Grid is deferred, so the before rows must be materialised now or they would show the grid
    // after the hit.
    var before = Grid(world).ToList();
    world.ModifyTileDurability(at, 1, driller, hit);
    Console.WriteLine($"Frappe {who} en ({at.x}, {at.y}), direction ({hit.x}, {hit.y}) (avant | après) :");
    foreach (var (row, after) in before.Zip(Grid(world)))
        Console.WriteLine($"  {row} | {after}");
}

// Rows go from y 8 down to 0; unbreakable is tested before durability, so such tiles always print
// X.
static IEnumerable<string> Grid(BlockManager world) =>
    Enumerable.Range(0, 9).Reverse().Select(y => string.Concat(Enumerable.Range(0, 9).Select(x =>
        world.GetTile(new Vector3Int(x, y, 0)) switch
        {
            null => '.',
            { unbreakable: true } => 'X',
            { durability: < 2 } => '+',
            _ => '#'
        })));
