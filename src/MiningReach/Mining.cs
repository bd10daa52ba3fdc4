using System;
using UnityEngine;

namespace ObvoVia.MiningReach;

/// <summary>Pas de la grille autour du point de frappe.</summary>
internal static class Mining
{
    /// <summary>Un bloc dans le sens de la frappe, sur son axe principal.</summary>
    internal static Vector3Int Forward(Vector2 hitDirection) =>
        Math.Abs(hitDirection.x) >= Math.Abs(hitDirection.y)
            ? new Vector3Int(hitDirection.x < 0 ? -1 : 1, 0, 0)
            : new Vector3Int(0, hitDirection.y < 0 ? -1 : 1, 0);

    /// <summary>Un bloc en travers de la frappe.</summary>
    internal static Vector3Int Side(Vector3Int fwd) => new(-fwd.y, fwd.x, 0);

    /// <summary>Un bloc est là et le jeu le laisse miner.</summary>
    internal static bool IsMineable(BlockManager blocks, Vector3Int p) => blocks.GetTile(p) is { unbreakable: false };
}

/// <summary>Frappes rejouées par la zone : elles ne s'étendent pas à leur tour.</summary>
internal static class ExtraHits
{
    internal static bool Active { get; private set; }

    internal static void Run(Action action)
    {
        var was = Active;
        Active = true;
        try
        {
            action();
        }
        finally
        {
            Active = was;
        }
    }
}
