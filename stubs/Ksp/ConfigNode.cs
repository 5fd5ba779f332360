// Stand-in for KSP's ConfigNode and GameDatabase, written from this project's calls. It is not KSP: it reads
// and writes the `NAME { key = value ... }` text format with `//` comments.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public class ConfigNode
{
    public string name;
    public readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name = "") { this.name = name; }

    public string GetValue(string key)
    {
        foreach (var kv in values) if (kv.Key == key) return kv.Value;
        return null;
    }

    public string[] GetValues(string key) { return values.Where(kv => kv.Key == key).Select(kv => kv.Value).ToArray(); }
    public ConfigNode GetNode(string nodeName) { return nodes.FirstOrDefault(n => n.name == nodeName); }
    public ConfigNode[] GetNodes(string nodeName) { return nodes.Where(n => n.name == nodeName).ToArray(); }
    public ConfigNode[] GetNodes() { return nodes.ToArray(); }
    public void AddValue(string key, object value) { values.Add(new KeyValuePair<string, string>(key, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture))); }
    public ConfigNode AddNode(string nodeName) { var n = new ConfigNode(nodeName); nodes.Add(n); return n; }

    /// <summary>Reads the text as the body of a nameless root node whose children are the top-level nodes.</summary>
    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>();
        stack.Push(root);
        string pending = null;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line.Substring(0, comment);
            // Braces may share a line with a name or a value, so the line is split around them.
            foreach (string piece in SplitBraces(line))
            {
                string t = piece.Trim();
                if (t.Length == 0) continue;
                if (t == "{")
                {
                    var node = stack.Peek().AddNode(pending ?? "");
                    stack.Push(node);
                    pending = null;
                }
                else if (t == "}")
                {
                    if (stack.Count > 1) stack.Pop();
                    pending = null;
                }
                else
                {
                    int eq = t.IndexOf('=');
                    if (eq > 0) stack.Peek().AddValue(t.Substring(0, eq).Trim(), t.Substring(eq + 1).Trim());
                    else pending = t;
                }
            }
        }
        return root;
    }

    private static IEnumerable<string> SplitBraces(string line)
    {
        int start = 0;
        for (int i = 0; i < line.Length; i++)
        {
            if (line[i] != '{' && line[i] != '}') continue;
            yield return line.Substring(start, i - start);
            yield return line[i].ToString();
            start = i + 1;
        }
        yield return line.Substring(start);
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        Write(sb, 0);
        return sb.ToString();
    }

    private void Write(StringBuilder sb, int depth)
    {
        string pad = new string('\t', depth);
        sb.Append(pad).Append(name).Append('\n').Append(pad).Append("{\n");
        foreach (var kv in values) sb.Append(pad).Append('\t').Append(kv.Key).Append(" = ").Append(kv.Value).Append('\n');
        foreach (ConfigNode n in nodes) n.Write(sb, depth + 1);
        sb.Append(pad).Append("}\n");
    }
}

public class UrlDir
{
    public class UrlConfig
    {
        public string url;
        public string name;
        public ConfigNode config;
    }
}

public class GameDatabase
{
    public static GameDatabase Instance { get; internal set; }

    internal readonly List<UrlDir.UrlConfig> configs = new List<UrlDir.UrlConfig>();
    private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
    private readonly string gameData;

    /// <summary>Reads every top-level node of every .cfg under the GameData folder.</summary>
    internal GameDatabase(string gameData)
    {
        this.gameData = gameData;
        if (!Directory.Exists(gameData)) return;
        foreach (string file in Directory.GetFiles(gameData, "*.cfg", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            string url = Path.GetRelativePath(gameData, file).Replace('\\', '/');
            foreach (ConfigNode node in ConfigNode.Parse(File.ReadAllText(file)).nodes)
                configs.Add(new UrlDir.UrlConfig { url = url, name = node.name, config = node });
        }
    }

    public UrlDir.UrlConfig[] GetConfigs(string typeName) { return configs.Where(c => c.name == typeName).ToArray(); }

    /// <summary>Loads GameData/URL.png; null when there is no such image.</summary>
    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        // This stub reads only a .png under GameData, the first time it is asked for, and it
        // ignores asNormalMap. KSP loads textures of several formats while the game loads, and
        // when asNormalMap is true it returns the image as a normal map.
        Texture2D tex;
        if (textures.TryGetValue(url, out tex)) return tex;
        string path = Path.Combine(gameData, url + ".png");
        if (File.Exists(path))
        {
            tex = new Texture2D(2, 2) { name = url };
            if (!tex.LoadImage(File.ReadAllBytes(path))) tex = null;
        }
        textures[url] = tex;
        return tex;
    }
}
