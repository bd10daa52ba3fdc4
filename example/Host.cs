using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace ObvoVia.Example;

/// <summary>La part de l'hôte : BepInEx charge le plug-in, le jeu crée ses managers et son monde.</summary>
public static class Host
{
    /// <summary>Comme BepInEx : la classe [BepInPlugin] de l'assembly, créée puis chargée.</summary>
    public static PerkPlugin Load(Assembly assembly)
    {
        var type = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        var plugin = (PerkPlugin)Activator.CreateInstance(type)!;
        plugin.Load();
        return plugin;
    }

    /// <summary>Début de partie : les managers du jeu, puis l'Awake des upgrades.</summary>
    public static TemporaryUpgradeManager StartGame()
    {
        _ = new UpgradeManager();
        _ = new SpriteManager();
        _ = new PlayerStatsHUD();
        var upgrades = new TemporaryUpgradeManager();
        upgrades.Awake();
        return upgrades;
    }

    /// <summary>Un monde de 9 x 9 blocs (durabilité 2) autour de (4, 4), dont trois incassables.</summary>
    public static BlockManager World()
    {
        var world = new BlockManager();
        for (var x = 0; x < 9; x++)
            for (var y = 0; y < 9; y++)
                world.tiles[new Vector3Int(x, y, 0)] = new Tile { durability = 2 };
        foreach (var p in new[] { new Vector3Int(4, 2, 0), new Vector3Int(6, 5, 0), new Vector3Int(2, 6, 0) })
            world.tiles[p].unbreakable = true;
        return world;
    }
}
