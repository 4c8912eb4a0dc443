/*
 * Stand-in for the host game's ConfigNode, written from the add-on's calls: a node of values and
 * nested nodes in the host's text format (NAME, then { key = value ... }, // comments), and the
 * copying of [Persistent] fields to and from a node in the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

/// <summary>Marks a field that CreateConfigFromObject writes and LoadObjectFromConfig reads.</summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class Persistent : Attribute { }

public class ConfigNode
{
    public string name;
    private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    private readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name = "") { this.name = name; }

    public string GetValue(string key) => values.FirstOrDefault(v => v.Key == key).Value;
    internal IEnumerable<string> Keys => values.Select(v => v.Key);
    public string[] GetValues(string key) => values.Where(v => v.Key == key).Select(v => v.Value).ToArray();
    public void AddValue(string key, object value) => values.Add(new KeyValuePair<string, string>(key, Convert.ToString(value, CultureInfo.InvariantCulture)));
    public ConfigNode GetNode(string nodeName) => nodes.FirstOrDefault(n => n.name == nodeName);
    public ConfigNode[] GetNodes(string nodeName) => nodes.Where(n => n.name == nodeName).ToArray();
    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }

    public ConfigNode CreateCopy()
    {
        var copy = new ConfigNode(name);
        copy.values.AddRange(values);
        foreach (ConfigNode node in nodes) copy.nodes.Add(node.CreateCopy());
        return copy;
    }

    /// <summary>The file's top-level values and nodes under an unnamed root; null when it is missing.</summary>
    public static ConfigNode Load(string path)
    {
        if (!File.Exists(path)) return null;
        var stack = new Stack<ConfigNode>();
        stack.Push(new ConfigNode());
        string pending = null;
        foreach (string raw in File.ReadAllLines(path))
        {
            int comment = raw.IndexOf("//", StringComparison.Ordinal);
            string line = (comment >= 0 ? raw.Substring(0, comment) : raw).Trim();
            if (line.Length == 0) continue;
            int equals = line.IndexOf('=');
            if (line == "}") { if (stack.Count > 1) stack.Pop(); }
            else if (line.EndsWith("{"))
            {
                string nodeName = line.Length > 1 ? line.Substring(0, line.Length - 1).Trim() : pending ?? "";
                stack.Push(stack.Peek().AddNode(new ConfigNode(nodeName)));
                pending = null;
            }
            else if (equals > 0) stack.Peek().AddValue(line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim());
            else pending = line;
        }
        return stack.Last();
    }

    /// <summary>Writes the node's values and nodes; false when the file can't be written.</summary>
    public bool Save(string path)
    {
        var text = new StringBuilder();
        Write(text, "");
        try { File.WriteAllText(path, text.ToString()); return true; }
        catch (Exception) { return false; }
    }

    private void Write(StringBuilder text, string indent)
    {
        foreach (var value in values) text.Append(indent).Append(value.Key).Append(" = ").Append(value.Value).Append('\n');
        foreach (ConfigNode node in nodes)
        {
            text.Append(indent).Append(node.name).Append('\n').Append(indent).Append("{\n");
            node.Write(text, indent + "\t");
            text.Append(indent).Append("}\n");
        }
    }

    private static IEnumerable<FieldInfo> PersistentFields(object target)
        => target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(f => f.IsDefined(typeof(Persistent), false));

    /// <summary>Sets each [Persistent] bool, int or float field whose key parses; the others keep their values.</summary>
    public static bool LoadObjectFromConfig(object target, ConfigNode node)
    {
        foreach (FieldInfo field in PersistentFields(target))
        {
            string text = node.GetValue(field.Name);
            if (field.FieldType == typeof(bool) && bool.TryParse(text, out bool flag)) field.SetValue(target, flag);
            else if (field.FieldType == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int whole)) field.SetValue(target, whole);
            else if (field.FieldType == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number)) field.SetValue(target, number);
        }
        return true;
    }

    public static ConfigNode CreateConfigFromObject(object source, ConfigNode node)
    {
        foreach (FieldInfo field in PersistentFields(source))
        {
            object value = field.GetValue(source);
            node.AddValue(field.Name, value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : value);
        }
        return node;
    }
}
