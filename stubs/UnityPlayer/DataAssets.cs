// Stand-in for the player's loading of the project's data assets. A ScriptableObject asset is a JSON file under a
// part's Data folder, named by its file name. An asset is made when first asked for: as the class named like its
// file when that class fits the field asking for it (how an abstract field finds its asset's class), else as the
// field's type. It is registered by name before its fields are read, and the assets it names are loaded first, so
// JsonUtility resolves every name to the one instance.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json.Nodes;
using UnityEngine;

namespace UnityPlayer
{
    public sealed class DataAssets
    {
        private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private const int MaxDepth = 10;

        private readonly Dictionary<string, string> m_Files = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, ScriptableObject> m_Loaded = new Dictionary<string, ScriptableObject>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<Type>> m_TypesByName = new Dictionary<string, List<Type>>(StringComparer.Ordinal);

        public DataAssets(string root, IEnumerable<Assembly> assemblies)
        {
            if (Directory.Exists(root))
            {
                foreach (string path in Directory.EnumerateFiles(root, "*.json", SearchOption.AllDirectories))
                {
                    string name = Path.GetFileNameWithoutExtension(path);
                    // A part that copies its own Data folder beside the player gives the same file twice.
                    if (!m_Files.TryAdd(name, path) && File.ReadAllText(path) != File.ReadAllText(m_Files[name]))
                    {
                        Debug.LogWarning($"Data asset '{name}' is defined twice; using {m_Files[name]}");
                    }
                }
            }
            foreach (Assembly assembly in assemblies)
            {
                foreach (Type type in LoadableTypes(assembly))
                {
                    if (!m_TypesByName.TryGetValue(type.Name, out List<Type> list))
                    {
                        m_TypesByName[type.Name] = list = new List<Type>();
                    }
                    list.Add(type);
                }
            }
        }

        public T Load<T>(string name) where T : ScriptableObject => (T)Load(name, typeof(T));

        public ScriptableObject Load(string name, Type fieldType)
        {
            if (m_Loaded.TryGetValue(name, out ScriptableObject loaded))
            {
                return loaded;
            }
            if (!m_Files.TryGetValue(name, out string path))
            {
                Debug.LogWarning($"No data asset named '{name}'");
                return null;
            }
            Type type = AssetType(name, fieldType);
            if (type == null)
            {
                Debug.LogWarning($"Data asset '{name}': no class for it fits {fieldType.Name}");
                return null;
            }
            ScriptableObject asset = ScriptableObject.CreateInstance(type);
            asset.name = name;
            m_Loaded[name] = asset;
            PlayerLoopDriver.RegisterResource(name, asset);
            string json = File.ReadAllText(path);
            LoadReferences(type, JsonNode.Parse(json) as JsonObject, 0);
            JsonUtility.FromJsonOverwrite(json, asset);
            return asset;
        }

        private Type AssetType(string name, Type fieldType)
        {
            if (m_TypesByName.TryGetValue(name, out List<Type> named))
            {
                foreach (Type candidate in named)
                {
                    if (!candidate.IsAbstract && fieldType.IsAssignableFrom(candidate))
                    {
                        return candidate;
                    }
                }
            }
            return fieldType.IsAbstract ? null : fieldType;
        }

        /// <summary> Loads the assets that the fields of `type` name in `json`, walking nested serialized values. </summary>
        private void LoadReferences(Type type, JsonObject json, int depth)
        {
            if (json == null || depth > MaxDepth)
            {
                return;
            }
            foreach (FieldInfo field in SerializedFields(type))
            {
                if (!json.TryGetPropertyValue(field.Name, out JsonNode node) || node == null)
                {
                    continue;
                }
                Type element = ElementType(field.FieldType);
                var values = node as JsonArray;
                foreach (JsonNode value in values != null ? (IEnumerable<JsonNode>)values : new[] { node })
                {
                    if (value is JsonValue text && text.TryGetValue(out string assetName) && typeof(ScriptableObject).IsAssignableFrom(element))
                    {
                        Load(assetName, element);
                    }
                    else if (value is JsonObject nested)
                    {
                        // A nested value, or a sub-asset written out in place.
                        LoadReferences(element, nested, depth + 1);
                    }
                }
            }
        }

        private static Type ElementType(Type type)
        {
            if (type.IsArray)
            {
                return type.GetElementType();
            }
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : type;
        }

        private static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(object) && t != typeof(UnityEngine.Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(InstanceFields))
                {
                    if (!f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)))
                    {
                        yield return f;
                    }
                }
            }
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return Array.FindAll(e.Types, t => t != null);
            }
        }
    }
}
