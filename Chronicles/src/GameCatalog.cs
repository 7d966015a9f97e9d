/*
 * Holds asset references for the game in one ScriptableObject, together with lookups that map
 * species, forms, regions and zones to prefabs, controllers and maps. Each lookup returns null
 * when nothing matches, except Map, which falls back to a default texture.
 */
using System;
using UnityEngine;

namespace Chronicles
{
    /// <summary>
    /// Assets for one outdoor region, matched by id in Region.
    /// </summary>
    [Serializable]
    public sealed class RegionAssets
    {
        public int id;
        public TerrainData terrain;
        public Texture2D map;
        public GameObject[] trees, rocks, plants;
        public Bounds[] rockBounds;
        public Material floor, wall, path;
        public AudioClip music;
    }

    /// <summary>
    /// Prefab and animator for a specific species and form pair, matched in Form.
    /// </summary>
    [Serializable]
    public sealed class FormAssets
    {
        public int species, form;
        public GameObject prefab;
        public RuntimeAnimatorController animation;
    }

    [CreateAssetMenu(menuName = "Chronicles/Catalog")]
    public class GameCatalog : ScriptableObject
    {
        public GameObject actorPrefab, chestPrefab, chestVisual, dungeonWall, refugeHouse, goldVisual;
        public GameObject kecleon, sableye, alakazam, delibird, pouchVisual;
        public Texture2D partyIcon;
        public GameObject meowth, slowbro;
        public RegionAssets[] regions;
        public FormAssets[] forms;
        public Texture2D[] dungeonMaps;
        public AudioClip outdoorMusic, dungeonMusic, bossMusic, goldDropSound, chestDropSound, levelUpSound,
            potionDrinkSound, arceusMusic, arceusFinalMusic, arceusDungeonMusic,
            rainSound, sandStormSound;
        public Texture2D[] portraits, itemIcons, moveIcons, statusIcons;
        public Texture2D valleyMap, dungeonMap;
        /// <summary>
        /// pokemon is parallel to Rules.SpeciesIds: the species at index i uses pokemon[i].
        /// </summary>
        public GameObject[] pokemon, trees, rocks, plants, ruins, dungeon;
        public GameObject[] dungeonKit;
        public GameObject dungeonTorch;
        public Material terrainMaterial, pathMaterial, floorMaterial, wallMaterial, waterMaterial, effectMaterial;
        public TerrainData terrain;
        public TextAsset trustedCertificate;
        /// <summary>
        /// Parallel to Rules.SpeciesIds by index, like pokemon.
        /// </summary>
        public RuntimeAnimatorController[] animationControllers;

        public GameObject DungeonPiece(string name)
        {
            // The first kit entry whose object name matches exactly wins.
            return dungeonKit == null ? null : Array.Find(dungeonKit, p => p != null && p.name == name);
        }

        public RuntimeAnimatorController AnimationController(int id)
        {
            // An unknown species id gives index -1 and therefore null.
            int index = Array.IndexOf(Rules.SpeciesIds, id);
            return animationControllers != null && index >= 0 && index < animationControllers.Length
                ? animationControllers[index]
                : null;
        }

        public GameObject Pokemon(int id)
        {
            int index = Array.IndexOf(Rules.SpeciesIds, id);
            return index < 0 || index >= pokemon.Length ? null : pokemon[index];
        }

        public RegionAssets Region(int id)
        {
            return regions == null ? null : Array.Find(regions, r => r != null && r.id == id);
        }

        public FormAssets Form(int species, int form)
        {
            return forms == null ? null : Array.Find(forms, item => item != null && item.species == species && item.form == form);
        }

        public Texture2D Map(int zone)
        {
            // Indoor zones use dungeonMaps[zone - 1] when in range, for example zone 3 uses
            // dungeonMaps[2], otherwise dungeonMap. Outdoor zones use their region's map, or
            // valleyMap if none.
            return !WorldContent.IsOutdoor(zone) ? dungeonMaps != null && zone >= 1 && zone <= dungeonMaps.Length ? dungeonMaps[zone - 1] : dungeonMap : Region(zone)?.map ?? valleyMap;
        }
    }
}
