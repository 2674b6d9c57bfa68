/*
 * Stand-in for Jotunn's PrefabManager: clones and makes prefabs kept under the host's inactive
 * prefab root (so they never wake), finds prefabs among its own and ZNetScene's, registers added
 * prefabs into ZNetScene, and raises OnVanillaPrefabsAvailable when the host says the game's
 * prefabs are ready.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event System.Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();

        /// <summary>Host entry: the game's prefabs exist (ZNetScene and ObjectDB are built).</summary>
        public void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null)
            {
                System.Console.Out.WriteLine($"[Warning:Jotunn] Could not find prefab '{baseName}' to clone as '{name}'.");
                return null;
            }
            return CreateClonedPrefab(name, source);
        }

        public GameObject CreateClonedPrefab(string name, GameObject source)
        {
            if (source == null) return null;
            GameObject clone = Object.Instantiate(source, HostLoop.PrefabRoot.transform);
            clone.name = name;
            _prefabs[name] = clone;
            return clone;
        }

        /// <summary>A prefab with a ZNetView (optional), a BoxCollider, a MeshRenderer and a MeshFilter.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(HostLoop.PrefabRoot.transform, false);
            if (addZNetView) go.AddComponent<ZNetView>();
            go.AddComponent<BoxCollider>();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<MeshFilter>();
            _prefabs[name] = go;
            return go;
        }

        public void AddPrefab(GameObject prefab)
        {
            _prefabs[prefab.name] = prefab;
            if (ZNetScene.instance != null) ZNetScene.instance.AddPrefab(prefab);
        }

        public GameObject GetPrefab(string name)
        {
            if (_prefabs.TryGetValue(name, out GameObject own) && own != null) return own;
            return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        }
    }
}
