// Stand-in for the game's loading side: ConfigNode (the cfg text format, parsed and saved for real),
// GameDatabase (GameData under KSPUtil.ApplicationRootPath), the addon and scenario attributes, the
// current game, the loaded assemblies and parts, and GameLoader, which plays the game's scene loader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

/// <summary>
/// ConfigNode reads cfg text line by line, strips // comments and keeps a stack of open nodes, so a
/// name before { names the new child and key = value pairs go to the innermost open node. Save
/// writes the text back with tab indents. GameDatabase scans GameData on the first Instance read,
/// and again after Reload, keying files by their GameData path without extension.
/// GameLoader.LoadScene saves live scenario modules into HighLogic.CurrentGame.scenarios, clears
/// the scene and runs build. It then adds matching KSPAddon types, skipping once-only ones already
/// started, and KSPScenario modules, each loaded from its saved node or an empty one.
/// </summary>
public class ConfigNode
{
    public class Value { public string name, value; public Value(string name, string value) { this.name = name; this.value = value; } }
    public class ValueList : List<Value> { }
    public class ConfigNodeList : List<ConfigNode> { }

    public string name = "";
    public ValueList values = new ValueList();
    public ConfigNodeList nodes = new ConfigNodeList();

    public ConfigNode() { }
    public ConfigNode(string name) { this.name = name; }

    public ConfigNode AddNode(string name) { var n = new ConfigNode(name); nodes.Add(n); return n; }
    public ConfigNode AddNode(ConfigNode n) { nodes.Add(n); return n; }
    public void AddValue(string name, object value) { values.Add(new Value(name, Convert.ToString(value, CultureInfo.InvariantCulture))); }
    public bool HasValue(string name) { return values.Exists(x => x.name == name); }
    public string GetValue(string name) { Value v = values.Find(x => x.name == name); return v != null ? v.value : null; }
    public string[] GetValues(string name) { return values.FindAll(x => x.name == name).ConvertAll(x => x.value).ToArray(); }
    public ConfigNode GetNode(string name) { return nodes.Find(x => x.name == name); }
    public ConfigNode[] GetNodes(string name) { return nodes.FindAll(x => x.name == name).ToArray(); }

    public bool TryGetValue(string name, ref string v) { string s = GetValue(name); if (s == null) return false; v = s; return true; }
    public bool TryGetValue(string name, ref bool v) { bool r; if (!bool.TryParse(GetValue(name), out r)) return false; v = r; return true; }
    public bool TryGetValue(string name, ref int v) { int r; if (!int.TryParse(GetValue(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out r)) return false; v = r; return true; }
    public bool TryGetValue(string name, ref float v) { float r; if (!float.TryParse(GetValue(name), NumberStyles.Float, CultureInfo.InvariantCulture, out r)) return false; v = r; return true; }

    /// <summary>Reads a cfg file: its top-level values and nodes hang off the returned root; null when unreadable.</summary>
    public static ConfigNode Load(string path)
    {
        if (!File.Exists(path)) return null;
        try { return Parse(File.ReadAllText(path)); } catch (Exception) { return null; }
    }

    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>();
        ConfigNode cur = root;
        string pending = null;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw;
            int c = line.IndexOf("//", StringComparison.Ordinal);
            if (c >= 0) line = line.Substring(0, c);
            line = line.Trim();
            while (line.Length > 0)
            {
                if (line[0] == '{')
                {
                    var n = new ConfigNode(pending ?? "");
                    cur.nodes.Add(n); stack.Push(cur); cur = n; pending = null;
                    line = line.Substring(1).Trim();
                }
                else if (line[0] == '}')
                {
                    if (stack.Count == 0) throw new FormatException("unbalanced }");
                    cur = stack.Pop();
                    line = line.Substring(1).Trim();
                }
                else
                {
                    int eq = line.IndexOf('='), br = line.IndexOfAny(new[] { '{', '}' });
                    if (eq >= 0 && (br < 0 || eq < br))
                    {
                        string end = br >= 0 ? line.Substring(eq + 1, br - eq - 1) : line.Substring(eq + 1);
                        cur.values.Add(new Value(line.Substring(0, eq).Trim(), end.Trim()));
                        line = br >= 0 ? line.Substring(br) : "";
                    }
                    else
                    {
                        pending = (br >= 0 ? line.Substring(0, br) : line).Trim();
                        line = br >= 0 ? line.Substring(br) : "";
                    }
                }
            }
        }
        if (stack.Count > 0) throw new FormatException("unclosed node");
        return root;
    }

    /// <summary>Writes this node's values and child nodes (not its own name) as cfg text.</summary>
    public bool Save(string path)
    {
        try
        {
            var sb = new StringBuilder();
            foreach (Value v in values) sb.Append(v.name).Append(" = ").Append(v.value).Append('\n');
            foreach (ConfigNode n in nodes) n.Write(sb, 0);
            File.WriteAllText(path, sb.ToString());
            return true;
        }
        catch (Exception) { return false; }
    }

    void Write(StringBuilder sb, int depth)
    {
        string tab = new string('\t', depth);
        sb.Append(tab).Append(name).Append('\n').Append(tab).Append("{\n");
        foreach (Value v in values) sb.Append(tab).Append('\t').Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (ConfigNode n in nodes) n.Write(sb, depth + 1);
        sb.Append(tab).Append("}\n");
    }

    public override string ToString() { var sb = new StringBuilder(); Write(sb, 0); return sb.ToString(); }
}

public static class KSPUtil
{
    /// <summary>The folder that holds GameData/: VELDALIX_ROOT, else the first folder up from the program that has GameData/.</summary>
    public static string ApplicationRootPath = FindRoot();
    public static IDateTimeFormatter dateTimeFormatter = new KerbinDateTimeFormatter();

    static string FindRoot()
    {
        string env = Environment.GetEnvironmentVariable("VELDALIX_ROOT");
        if (!string.IsNullOrEmpty(env)) return Path.GetFullPath(env) + Path.DirectorySeparatorChar;
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "GameData"))) return d.FullName + Path.DirectorySeparatorChar;
        return Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar;
    }
}

public interface IDateTimeFormatter { int Day { get; } }
public class KerbinDateTimeFormatter : IDateTimeFormatter { public int Day { get { return 21600; } } }

public class GameDatabase
{
    static GameDatabase instance;
    public static GameDatabase Instance { get { if (instance == null) { instance = new GameDatabase(); instance.Load(); } return instance; } }

    public List<AudioClip> databaseAudio = new List<AudioClip>();
    readonly Dictionary<string, AudioClip> audio = new Dictionary<string, AudioClip>();
    readonly List<KeyValuePair<string, ConfigNode>> configs = new List<KeyValuePair<string, ConfigNode>>();
    readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

    /// <summary>Reads GameData again (cfg nodes, wav clips and png/dds textures by URL).</summary>
    public static void Reload() { instance = null; }

    void Load()
    {
        string root = Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
        if (!Directory.Exists(root)) return;
        foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(root, f).Replace('\\', '/');
            string url = rel.Substring(0, rel.Length - Path.GetExtension(rel).Length);
            string ext = Path.GetExtension(f).ToLowerInvariant();
            if (ext == ".wav")
            {
                AudioClip c = AudioClip.FromWav(url, File.ReadAllBytes(f));
                if (c != null) { audio[url] = c; databaseAudio.Add(c); }
            }
            else if (ext == ".cfg" && !rel.Contains("/PluginData/"))
            {
                ConfigNode n = ConfigNode.Load(f);
                if (n != null) foreach (ConfigNode top in n.nodes) configs.Add(new KeyValuePair<string, ConfigNode>(url, top));
            }
            else if (ext == ".png" || ext == ".dds") textures[url] = new Texture2D(64, 64) { name = url };
        }
    }

    public ConfigNode[] GetConfigNodes(string type) { return configs.FindAll(p => p.Value.name == type).ConvertAll(p => p.Value).ToArray(); }
    public bool ExistsAudioClip(string url) { return audio.ContainsKey(url); }
    public AudioClip GetAudioClip(string url) { AudioClip c; return audio.TryGetValue(url, out c) ? c : null; }
    public bool ExistsTexture(string url) { return textures.ContainsKey(url); }
    public Texture2D GetTexture(string url, bool asNormalMap) { Texture2D t; return textures.TryGetValue(url, out t) ? t : null; }
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { EveryScene = -1, MainMenu = 2, SpaceCentre = 5, EditorAny = 7, Flight = 8, TrackingStation = 9 }
    public Startup startup;
    public bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPScenario : Attribute
{
    public ScenarioCreationOptions createOptions;
    public GameScenes[] tgtScenes;
    public KSPScenario(ScenarioCreationOptions createOptions, params GameScenes[] tgtScenes) { this.createOptions = createOptions; this.tgtScenes = tgtScenes; }
}
public enum ScenarioCreationOptions { None = 0, AddToAllGames = 62 }
public enum GameScenes { LOADING = 0, MAINMENU = 2, SPACECENTER = 5, EDITOR = 6, FLIGHT = 7, TRACKSTATION = 8 }

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute { public bool isPersistant; }

public class ScenarioModule : MonoBehaviour
{
    public virtual void OnAwake() { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
}

public class KerbalRoster
{
    public List<ProtoCrewMember> Crew = new List<ProtoCrewMember>();
    public ProtoCrewMember this[string name] { get { return Crew.Find(c => c.name == name); } }
}

public class GameParameters
{
    public class DifficultyParams { public bool EnableCommNet = true; }
    public class CareerParams { public float ScienceGainMultiplier = 1f; }
    public DifficultyParams Difficulty = new DifficultyParams();
    public CareerParams Career = new CareerParams();
}

public class Game
{
    public KerbalRoster CrewRoster = new KerbalRoster();
    public GameParameters Parameters = new GameParameters();
    /// <summary>The save's scenario nodes, by module name.</summary>
    public ConfigNode scenarios = new ConfigNode("GAME");
}

public static class HighLogic
{
    public static Game CurrentGame = new Game();
    public static GameScenes LoadedScene = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }
    public static GUISkin UISkin = new GUISkin();
}

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public Assembly assembly;
        public string name;
        public LoadedAssembly(Assembly a) { assembly = a; name = a.GetName().Name; }
    }
    public static List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

public class AvailablePart
{
    public string name, title;
    public Part partPrefab;
}

public static class PartLoader
{
    public static List<AvailablePart> LoadedPartsList = new List<AvailablePart>();
    public static AvailablePart getPartInfoByName(string name) { return LoadedPartsList.Find(p => p.name == name); }
}

/// <summary>The game's scene loader: starts the addons and scenario modules of the loaded assemblies for a scene.</summary>
public static class GameLoader
{
    static readonly HashSet<Type> startedOnce = new HashSet<Type>();
    static readonly List<ScenarioModule> scenarios = new List<ScenarioModule>();

    static bool Fits(KSPAddon.Startup s, GameScenes scene)
    {
        switch (s)
        {
            case KSPAddon.Startup.EveryScene: return true;
            case KSPAddon.Startup.MainMenu: return scene == GameScenes.MAINMENU;
            case KSPAddon.Startup.SpaceCentre: return scene == GameScenes.SPACECENTER;
            case KSPAddon.Startup.EditorAny: return scene == GameScenes.EDITOR;
            case KSPAddon.Startup.Flight: return scene == GameScenes.FLIGHT;
            case KSPAddon.Startup.TrackingStation: return scene == GameScenes.TRACKSTATION;
            default: return false;
        }
    }

    /// <summary>Saves the scenario modules into the current game, clears the old scene, lets build lay out the new one, and starts its addons and scenarios.</summary>
    public static void LoadScene(GameScenes scene, Action build = null)
    {
        SaveScenarios();
        scenarios.Clear();
        EngineLoop.Clear();
        HighLogic.LoadedScene = scene;
        if (build != null) build();
        foreach (AssemblyLoader.LoadedAssembly la in AssemblyLoader.loadedAssemblies)
        {
            foreach (Type t in la.assembly.GetTypes())
            {
                var addon = (KSPAddon)Attribute.GetCustomAttribute(t, typeof(KSPAddon));
                if (addon != null && Fits(addon.startup, scene) && !(addon.once && startedOnce.Contains(t)))
                {
                    startedOnce.Add(t);
                    new GameObject(t.Name).AddComponent(t);
                }
                var sc = (KSPScenario)Attribute.GetCustomAttribute(t, typeof(KSPScenario));
                if (sc != null && Array.IndexOf(sc.tgtScenes, scene) >= 0)
                {
                    var m = (ScenarioModule)new GameObject(t.Name).AddComponent(t);
                    m.OnAwake();
                    m.OnLoad(HighLogic.CurrentGame.scenarios.GetNode(t.Name) ?? new ConfigNode(t.Name));
                    scenarios.Add(m);
                }
            }
        }
    }

    /// <summary>The game started again: the addons marked once start anew in their scene.</summary>
    public static void Restart() { startedOnce.Clear(); }

    /// <summary>Writes each live scenario module into the save, as the game does on a save or a scene change.</summary>
    public static void SaveScenarios()
    {
        foreach (ScenarioModule m in scenarios)
        {
            if (m == null) continue;
            HighLogic.CurrentGame.scenarios.nodes.RemoveAll(n => n.name == m.GetType().Name);
            m.OnSave(HighLogic.CurrentGame.scenarios.AddNode(m.GetType().Name));
        }
    }
}
