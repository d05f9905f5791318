/*
 * Loads a Valve map file into an in-memory model. The text is parsed into a key-value tree, from
 * which come a table of visgroup ids to names, the brush solids under world blocks, and the
 * top-level entity blocks with their own solids. Query methods then pick solids by visgroup name
 * or entity class name, compared without case, or find an entity by class.
 */
using System.Globalization;
using Lambda.CAT.AutoRadar.Geometry;
using Lambda.CAT.AutoRadar.Vdf;

namespace Lambda.CAT.AutoRadar.Vmf;

internal sealed class VmfDocument
{
    public List<Solid> Solids { get; } = [];
    public List<Entity> Entities { get; } = [];
    public Dictionary<int, string> Visgroups { get; } = [];

    public static VmfDocument Load(string path)
    {
        KvNode root = ValveKeyValues.Parse(File.ReadAllText(path));
        VmfDocument document = new();
        // Entries without an integer id or a name are skipped, and a repeated id keeps the last
        // name read.
        foreach (KvNode visgroup in root.Descendants("visgroup"))
            if (visgroup.TryGetInt("visgroupid", out int id) && visgroup.TryGetString("name", out string name))
                document.Visgroups[id] = name;
        // A null owner marks these as world brushes, unlike the entity-owned solids added in
        // Entity.From.
        foreach (KvNode solid in root.ChildrenNamed("world").SelectMany(w => w.ChildrenNamed("solid")))
            document.Solids.Add(Solid.From(solid, null));
        foreach (KvNode entity in root.ChildrenNamed("entity"))
            document.Entities.Add(Entity.From(entity));
        return document;
    }

    /// <summary>
    /// When several entities share a class, the one latest in the file is returned, or null if none
    /// match.
    /// </summary>
    public Entity? FindEntity(string classname)
        => Entities.LastOrDefault(e => e.ClassName.Equals(classname, StringComparison.OrdinalIgnoreCase));
    public IEnumerable<Solid> GetSolidsInVisgroup(string name)
    {
        // Several visgroups can share a name, so every matching id is collected. World solids are
        // yielded first, then entity solids. The method runs lazily, so each enumeration reads the
        // lists again.
        HashSet<int> ids = Visgroups.Where(v => v.Value.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(v => v.Key).ToHashSet();
        foreach (Solid solid in GetWorldSolidsInVisgroup(name)) yield return solid;
        foreach (Solid solid in Entities.SelectMany(e => e.Solids).Where(s => s.VisgroupIds.Any(ids.Contains))) yield return solid;
    }
    public IEnumerable<Solid> GetWorldSolidsInVisgroup(string name)
    {
        HashSet<int> ids = Visgroups.Where(v => v.Value.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(v => v.Key).ToHashSet();
        return Solids.Where(s => s.VisgroupIds.Any(ids.Contains));
    }
    public IEnumerable<Solid> GetSolidsByClassName(string classname)
        => Entities.Where(e => e.ClassName.Equals(classname, StringComparison.OrdinalIgnoreCase)).SelectMany(e => e.Solids);
}

internal sealed class Entity
{
    public required string ClassName { get; init; }
    public Vec3 Origin { get; init; }
    public Dictionary<string, string> KeyValues { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public List<int> VisgroupIds { get; init; } = [];
    public List<Solid> Solids { get; init; } = [];
    public static Entity From(KvNode node)
    {
        // A missing classname becomes an empty string and a missing origin becomes 0 0 0. Two keys
        // that differ only in case make ToDictionary throw.
        Entity entity = new()
        {
            ClassName = node.GetString("classname", ""),
            Origin = Vec3.Parse(node.GetString("origin", "0 0 0")),
            KeyValues = node.Values.ToDictionary(v => v.Key, v => v.Value, StringComparer.OrdinalIgnoreCase),
            VisgroupIds = ReadVisgroups(node.Child("editor"))
        };
        foreach (KvNode solid in node.ChildrenNamed("solid"))
            entity.Solids.Add(Solid.From(solid, entity));
        return entity;
    }
    /// <summary>
    /// Every editor key that starts with visgroupid adds an id, so a solid or entity can be in
    /// several groups. Values that are not integers are dropped, and a null editor gives an empty
    /// list.
    /// </summary>
    internal static List<int> ReadVisgroups(KvNode? editor)
    {
        List<int> ids = [];
        if (editor is null) return ids;
        foreach (KeyValuePair<string,string> value in editor.Values)
            if (value.Key.StartsWith("visgroupid", StringComparison.OrdinalIgnoreCase) && int.TryParse(value.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id)) ids.Add(id);
        return ids;
    }
}
