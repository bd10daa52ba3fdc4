using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace EVRIVIKCommon;

public static class Il2CppUtil
{
    /// <summary>Le GUID du [BepInPlugin] du plug-in.</summary>
    public static string Guid(BasePlugin plugin) => plugin.GetType().GetCustomAttribute<BepInPlugin>()!.GUID;

    /// <summary>Vrai si c'est la foreuse du joueur.</summary>
    public static bool IsPlayer(Driller? driller) => driller != null && driller == Driller.Player;
}

/// <summary>Une erreur du mod est journalisée, jamais renvoyée au jeu.</summary>
public static class Safe
{
    private static readonly ManualLogSource Log = new("EVRIVIK");

    public static void Run(string what, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Log.LogError($"{what} : {ex}");
        }
    }

    /// <summary>Résultat du corps, ou true (le code du jeu s'exécute) s'il a levé une exception.</summary>
    public static bool Prefix(string what, Func<bool> body)
    {
        var result = true;
        Run(what, () => result = body());
        return result;
    }
}

/// <summary>Mode Vanilla : coupe tous les changements EVRIVIK.</summary>
public static class Vanilla
{
    public static bool Active { get; set; }
}

public static class PngLoader
{
    public static Texture2D LoadTexture(byte[] bytes)
    {
        var tex = new Texture2D(2, 2);
        if (!ImageConversion.LoadImage(tex, bytes))
            throw new InvalidDataException("Image PNG illisible");
        return tex;
    }
}
