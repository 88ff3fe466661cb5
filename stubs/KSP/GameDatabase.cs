// Stand-in of the game's database and config nodes, so that the plug-in runs outside the game. It
// loads a GameData folder as the game does: config nodes from .cfg files, a model prefab for each .mu
// file and a texture for each .png file, each found by its path under GameData without extension.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public sealed class ConfigNode
{
    public string name;
    readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    internal readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name) { this.name = name; }

    public string GetValue(string name) { return GetValues(name).FirstOrDefault(); }

    public string[] GetValues(string name) { return values.Where(v => v.Key == name).Select(v => v.Value).ToArray(); }

    // The game's syntax: NAME { key = value } with nested nodes and // comments; braces may share a line.
    internal static ConfigNode Parse(string text)
    {
        ConfigNode root = new ConfigNode("root");
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(root);
        string pending = null;
        foreach (string rawLine in text.Split('\n')) {
            int comment = rawLine.IndexOf("//", StringComparison.Ordinal);
            string line = comment < 0 ? rawLine : rawLine.Substring(0, comment);
            foreach (string piece in SplitBraces(line)) {
                if (piece == "{") {
                    ConfigNode node = new ConfigNode(pending ?? "");
                    open.Peek().nodes.Add(node);
                    open.Push(node);
                    pending = null;
                } else if (piece == "}") {
                    if (open.Count == 1) throw new FormatException("Unbalanced } in config.");
                    open.Pop();
                } else if (piece.Contains("=")) {
                    int split = piece.IndexOf('=');
                    open.Peek().values.Add(new KeyValuePair<string, string>(piece.Substring(0, split).Trim(), piece.Substring(split + 1).Trim()));
                } else if (piece.Trim().Length > 0) {
                    pending = piece.Trim();
                }
            }
        }
        if (open.Count != 1) throw new FormatException("Unclosed node in config.");
        return root;
    }

    static IEnumerable<string> SplitBraces(string line)
    {
        int start = 0;
        for (int i = 0; i < line.Length; i++)
            if (line[i] == '{' || line[i] == '}') {
                yield return line.Substring(start, i - start);
                yield return line[i].ToString();
                start = i + 1;
            }
        yield return line.Substring(start);
    }
}

public sealed class GameDatabase
{
    public static GameDatabase Instance;
    readonly List<ConfigNode> configs = new List<ConfigNode>();
    readonly Dictionary<string, GameObject> models = new Dictionary<string, GameObject>();
    readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

    // Loads every file under the GameData folder and makes the result the Instance.
    public static GameDatabase Load(string gameData)
    {
        GameDatabase database = new GameDatabase();
        foreach (string path in Directory.GetFiles(gameData, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal)) {
            string relative = path.Substring(gameData.Length).TrimStart('/', '\\').Replace('\\', '/');
            string url = relative.Substring(0, relative.Length - Path.GetExtension(relative).Length);
            switch (Path.GetExtension(path).ToLowerInvariant()) {
                case ".cfg":
                    database.configs.AddRange(ConfigNode.Parse(File.ReadAllText(path)).nodes);
                    break;
                case ".mu":
                    // Prefabs stay inactive and in no scene; Instantiate makes live copies.
                    GameObject prefab = new GameObject(Path.GetFileNameWithoutExtension(path));
                    prefab.SetActive(false);
                    prefab.sceneData = null;
                    database.models[url] = prefab;
                    break;
                case ".png":
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = url };
                    if (texture.LoadImage(File.ReadAllBytes(path), false)) database.textures[url] = texture;
                    break;
            }
        }
        return Instance = database;
    }

    public ConfigNode[] GetConfigNodes(string typeName) { return configs.Where(node => node.name == typeName).ToArray(); }

    public GameObject GetModelPrefab(string url)
    {
        GameObject prefab;
        return models.TryGetValue(url, out prefab) ? prefab : null;
    }

    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        Texture2D texture;
        return textures.TryGetValue(url, out texture) ? texture : null;
    }
}
