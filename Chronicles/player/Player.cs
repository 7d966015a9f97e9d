// The player: does the Unity player's part for the game's scripts. It loads the scene, a GameObject with
// GameApp whose catalog (in Unity a GameCatalog asset set in the editor) is made here with blank
// placeholders for the art and sounds, then runs the engine stand-in's frame loop with the command line.
// A client also takes scripted input from standard input (ScriptedInput.cs).
using System;
using System.IO;
using System.Linq;
using Chronicles;
using Unity.Netcode;
using UnityEngine;

namespace PokemonChronicles
{
    static class Player
    {
        /// <summary>The certificate the client trusts unless --certificate names another.</summary>
        public const string TrustedCertificate = "ServerData/server-cert.pem";

        static int Main() => EngineLoop.Run(BuildScene);

        static void BuildScene()
        {
            var app = new GameObject("GameApp");
            // Awake reads the catalog, so the object wakes only once it is set.
            app.SetActive(false);
            var game = app.AddComponent<GameApp>();
            game.catalog = Catalog();
            app.SetActive(true);
            if (!game.IsDedicated) ScriptedInput.Start();
        }

        static GameObject prefabs;

        /// <summary>
        /// A prefab: an asset, not a scene object. It hangs under an inactive holder, so it never wakes,
        /// while its clones (active themselves) do. It has a renderer, as the merchants' models need.
        /// </summary>
        static GameObject Prefab(string name, params Type[] components)
        {
            if (prefabs == null) { prefabs = new GameObject("Prefabs"); prefabs.SetActive(false); }
            var prefab = new GameObject(name);
            prefab.transform.SetParent(prefabs.transform, false);
            if (components.Length == 0) components = new[] { typeof(MeshRenderer) };
            foreach (var type in components) prefab.AddComponent(type);
            return prefab;
        }

        static GameCatalog Catalog()
        {
            var catalog = ScriptableObject.CreateInstance<GameCatalog>();
            catalog.actorPrefab = Prefab("Actor", typeof(NetworkObject), typeof(GameActor), typeof(CharacterController));
            catalog.chestPrefab = Prefab("Chest", typeof(NetworkObject), typeof(LootChest));
            // One model for every species (Pokemon(id) indexes this array by Rules.SpeciesIds).
            var model = Prefab("Pokémon");
            catalog.pokemon = Rules.SpeciesIds.Select(_ => model).ToArray();
            // The pieces DungeonPrefabRenderer is asked for by name.
            catalog.dungeonKit = new[] { "Ground_05", "Ground_06", "Ground_11", "Ground_12", "Wall_01", "Wall_04", "Wall_06",
                "Wall_11", "Wall_12", "Wall_22", "Column_01", "Column_03", "Column_05" }.Select(name => Prefab(name)).ToArray();
            catalog.dungeonMaps = WorldContent.Dungeons.Select(d => new Texture2D(4, 4) { name = "Mapa " + d.id }).ToArray();
            catalog.portraits = Enumerable.Range(1, 4).Select(i => new Texture2D(4, 4) { name = "Retrato " + i }).ToArray();
            // Every other single asset, and one piece for each scenery list, is a blank one named after its field.
            foreach (var field in typeof(GameCatalog).GetFields().Where(f => f.GetValue(catalog) == null))
            {
                Type type = field.FieldType;
                if (type == typeof(GameObject)) field.SetValue(catalog, Prefab(field.Name));
                else if (type == typeof(GameObject[])) field.SetValue(catalog, new[] { Prefab(field.Name) });
                else if (type == typeof(Material)) field.SetValue(catalog, new Material(Shader.Find("Standard")) { name = field.Name });
                else if (type == typeof(Texture2D)) field.SetValue(catalog, new Texture2D(4, 4) { name = field.Name });
                else if (type == typeof(AudioClip)) field.SetValue(catalog, new AudioClip { name = field.Name });
            }
            // In Unity the trusted certificate is built in; here it is read from the file the README names.
            string certificate = Path.GetFullPath(TrustedCertificate);
            catalog.trustedCertificate = new TextAsset(File.Exists(certificate) ? File.ReadAllText(certificate) : "") { name = "server-cert" };
            return catalog;
        }
    }
}
