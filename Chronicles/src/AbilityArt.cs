/*
 * Holds two fixed tables of icon keys and gives bounds-checked lookups of icon textures by numeric
 * id from a GameCatalog. The key tables and the texture lookups are independent: Move and Status
 * read only the catalog arrays and return null when an array is missing or the id falls outside
 * it.
 */
using System.Linq;
using UnityEngine;

namespace Chronicles
{
    /// <summary>Identificadores estables y acceso seguro a los iconos.</summary>
    public static class AbilityArt
    {
        /// <summary>
        /// The literal list comes first, then the icon keys of LegendaryContent.Spells, then
        /// "dispel", then PartySkills.All icons, then three trailing keys, all joined once when the
        /// class initializes. Keys repeat ("curse" and "physical" appear several times), so a key
        /// does not mark a single position.
        /// </summary>
        public static readonly string[] MoveKeys = new[] { "physical", "fire", "leaves",
            "water", "poison_sting", "confuse", "curse", "rock_rain", "lazarus", "heat_wave",
            "fire_blast", "water_pulse", "surf", "cure", "esna", "leaf_storm",
            "fire_tornado", "revitalia", "status_sleep", "curse", "curse", "physical",
            "curse", "status_slow", "water", "rock_rain", "surf", "rock_rain",
            "fire_blast", "physical", "fire", "confuse", "confuse", "confuse",
            "physical", "status_attack_up",
            "physical", "curse",
            "pyro", "pyro_plus", "pyro_plus_plus",
            "aqua", "aqua_plus", "aqua_plus_plus",
            "electro", "electro_plus", "electro_plus_plus",
            "ice", "ice_plus", "ice_plus_plus",
            "coraza" }
            .Concat(LegendaryContent.Spells.Select(m => m.icon))
            .Concat(new[] { "dispel" })
            .Concat(PartySkills.All.Select(m => m.icon))
            .Concat(new[] { "auto_lazarus", "revitalia_plus_plus", "solar_beam" })
            .ToArray();
        public static readonly string[] StatusKeys = new[] {
            "status_poison", "status_confusion", "status_revitalia", "status_sleep",
            "status_freeze", "status_slow", "status_defense_down", "status_special_down",
            "status_attack_up", "coraza", "status_attack_down", "status_special_up",
            "ancient_power", "status_bleed", "status_burn", "dragon_dance", "harden",
            "stealth", "auto_lazarus"
        };

        /// <summary>
        /// Returns null instead of throwing; with 12 move icons, id 12 or -1 both give null.
        /// </summary>
        public static Texture2D Move(GameCatalog catalog, int id)
        {
            return catalog.moveIcons != null && id >= 0 && id < catalog.moveIcons.Length
                ? catalog.moveIcons[id] : null;
        }
        /// <summary>
        /// Same rule as Move, applied to statusIcons.
        /// </summary>
        public static Texture2D Status(GameCatalog catalog, int id)
        {
            return catalog.statusIcons != null && id >= 0 && id < catalog.statusIcons.Length
                ? catalog.statusIcons[id] : null;
        }
    }
}
