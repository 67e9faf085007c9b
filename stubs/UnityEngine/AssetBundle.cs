// Stand-in for the Unity engine's AssetBundle. Real bundles can't be built here, so a placeholder bundle is
// plain text, one asset a line: "<path>: <what its blank prefab carries>", the carried parts separated by
// commas: "Sprite" (the asset is a sprite), or a component "[Child name/]Type[(argument)]", where a
// renderer's argument is its material's shader and another component's is "field.path=value" (a value for
// an object field names the ScriptableObject type to create). Lines starting with '#' are comments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, string> _assets = new();
        private readonly Dictionary<string, Object> _loaded = new();

        /// <summary>
        /// crc and managedReadBufferSize are ignored here. Unity rejects the content when a nonzero
        /// crc does not match.
        /// </summary>
        public static AssetBundle LoadFromStream(Stream stream, uint crc, uint managedReadBufferSize)
        {
            var bundle = new AssetBundle();
            using var reader = new StreamReader(stream, leaveOpen: true);
            for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                int colon = line.IndexOf(':');
                if (!line.StartsWith("#") && colon > 0)
                {
                    bundle._assets[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }
            return bundle._assets.Count == 0 ? null : bundle;
        }

        /// <summary>
        /// Only the exact path text of a bundle line finds an asset here. Unity also finds an asset
        /// by its file name alone.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            if (!_assets.TryGetValue(name, out string contents))
            {
                return null;
            }
            if (!_loaded.TryGetValue(name, out Object asset))
            {
                _loaded[name] = asset = Build(Path.GetFileNameWithoutExtension(name), contents);
            }
            return asset as T;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                _loaded.Values.ToList().ForEach(Destroy);
            }
            _assets.Clear();
            _loaded.Clear();
            Destroyed = true;
        }

        private static Object Build(string name, string contents)
        {
            if (contents == "Sprite")
            {
                var texture = new Texture2D(4, 4) { name = name };
                return Sprite.Create(texture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            }

            var prefab = new GameObject(name);
            prefab.SetActive(false);
            foreach (string part in contents.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int slash = part.LastIndexOf('/');
                GameObject owner = prefab;
                if (slash > 0)
                {
                    owner = new GameObject(part.Substring(0, slash));
                    owner.transform.SetParent(prefab.transform, false);
                }
                string typeName = part.Substring(slash + 1);
                string argument = null;
                int open = typeName.IndexOf('(');
                if (open > 0)
                {
                    argument = typeName.Substring(open + 1, typeName.Length - open - 2);
                    typeName = typeName.Substring(0, open);
                }
                Component component = owner.AddComponent(FindType(typeName));
                if (component is Renderer renderer)
                {
                    renderer.sharedMaterial = new Material(Shader.Find(argument ?? "Standard")) { name = name + "_mat" };
                }
                else if (argument != null)
                {
                    SetField(component, argument, name);
                }
            }
            return prefab;
        }

        // The engine's and the game's types both live in this assembly.
        private static Type FindType(string typeName) =>
            typeof(AssetBundle).Assembly.GetTypes().First(type => type.Name == typeName);

        private static void SetField(object target, string assignment, string assetName)
        {
            string[] sides = assignment.Split('=');
            string[] path = sides[0].Split('.');
            for (int index = 0; index < path.Length; index++)
            {
                FieldInfo field = target.GetType().GetField(path[index], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (index < path.Length - 1)
                {
                    target = field.GetValue(target);
                }
                else if (typeof(Object).IsAssignableFrom(field.FieldType))
                {
                    var asset = (Object)Activator.CreateInstance(FindType(sides[1]), true);
                    asset.name = assetName;
                    field.SetValue(target, asset);
                }
                else
                {
                    field.SetValue(target, Convert.ChangeType(sides[1], field.FieldType, CultureInfo.InvariantCulture));
                }
            }
        }
    }
}
