using System;
using System.Globalization;

namespace ObvoVia;

/// <summary>Ce qu'une perk déclare : type, nom, gains par rareté, plafond et textes.</summary>
public sealed class PerkDefinition
{
    public UpgradeType Type { get; init; }
    public Text Name { get; init; } = null!;
    public UpgradeType IconSource { get; init; }
    public float BaseValue { get; init; }
    public TemporaryUpgradeRarity MinRarity { get; init; }
    public float CommonDelta { get; init; }
    public float RareDelta { get; init; }
    public float EpicDelta { get; init; }
    public float LegendaryDelta { get; init; }
    public float DefaultMaxValue { get; init; }

    /// <summary>Texte de la ligne de stats ; null = pas de ligne.</summary>
    public Func<float, string>? FormatHud { get; init; }

    /// <summary>Texte "Gain" de la carte de choix.</summary>
    public Func<TemporaryUpgradeChoice, string> FormatChoice { get; init; } = null!;

    /// <summary>Valeur de la perk telle que le jeu la donne (PerkValuePatch compris).</summary>
    public float GetValue() => UpgradeManager.Instance != null ? UpgradeManager.Instance.GetValue(Type) : BaseValue;
}

/// <summary>Texte en français et en anglais, choisi selon la langue de l'interface.</summary>
public sealed record Text(string Fr, string En)
{
    public static Text Of(string fr, string en) => new(fr, en);

    public static string Pick(string fr, string en) =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr" ? fr : en;

    public override string ToString() => Pick(Fr, En);
}
