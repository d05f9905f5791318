using System.Globalization;
using System.Text;

namespace Lambda.Tests;

/// <summary>Writes a Hammer .vmf: visgroups, world brushes (boxes) and entities, with or without brushes.</summary>
public sealed class VmfBuilder
{
    private readonly List<string> _visgroups = [];
    private readonly StringBuilder _world = new();
    private readonly StringBuilder _entities = new();
    private int _id = 1;

    /// <summary>Each face's corners (bit 0 max X, bit 1 max Y, bit 2 max Z), clockwise seen from outside.</summary>
    private static readonly int[][] Faces = [[7, 5, 4], [3, 2, 0], [5, 1, 0], [3, 7, 6], [6, 4, 0], [7, 3, 1]];

    /// <summary>A world brush from (x0, y0, z0) to (x1, y1, z1) in the named visgroups.</summary>
    public VmfBuilder Box(float x0, float y0, float z0, float x1, float y1, float z1, params string[] visgroups)
    {
        _world.Append(Solid(x0, y0, z0, x1, y1, z1, visgroups));
        return this;
    }

    /// <summary>
    /// An entity: key/value pairs (a "visgroup" key puts it in that visgroup), then any brushes as
    /// (x0, y0, z0, x1, y1, z1).
    /// </summary>
    public VmfBuilder Entity(string[] keyValues, params float[][] boxes)
    {
        _entities.Append("entity\n{\n").Append($"\t\"id\" \"{_id++}\"\n");
        for (var i = 0; i + 1 < keyValues.Length; i += 2)
            _entities.Append(keyValues[i] == "visgroup"
                ? $"\teditor\n\t{{\n\t\t\"visgroupid\" \"{VisgroupId(keyValues[i + 1])}\"\n\t}}\n"
                : $"\t\"{keyValues[i]}\" \"{keyValues[i + 1]}\"\n");
        foreach (var b in boxes)
            _entities.Append(Solid(b[0], b[1], b[2], b[3], b[4], b[5], []));
        _entities.Append("}\n");
        return this;
    }

    public VmfBuilder Entity(params string[] keyValues) => Entity(keyValues, []);

    public string Build(string comment = "Test map")
    {
        var text = new StringBuilder($"// {comment}\nversioninfo\n{{\n\t\"editorversion\" \"400\"\n}}\nvisgroups\n{{\n");
        for (var i = 0; i < _visgroups.Count; i++)
            text.Append($"\tvisgroup\n\t{{\n\t\t\"name\" \"{_visgroups[i]}\"\n\t\t\"visgroupid\" \"{i + 1}\"\n\t}}\n");
        text.Append("}\nworld\n{\n\t\"id\" \"1\"\n\t\"classname\" \"worldspawn\"\n").Append(_world).Append("}\n").Append(_entities);
        return text.ToString();
    }

    public string Write(string path)
    {
        File.WriteAllText(path, Build());
        return path;
    }

    private string Solid(float x0, float y0, float z0, float x1, float y1, float z1, string[] visgroups)
    {
        string Corner(int c) => string.Create(CultureInfo.InvariantCulture,
            $"({((c & 1) == 0 ? x0 : x1)} {((c & 2) == 0 ? y0 : y1)} {((c & 4) == 0 ? z0 : z1)})");
        var solid = new StringBuilder($"\tsolid\n\t{{\n\t\t\"id\" \"{_id++}\"\n");
        foreach (var face in Faces)
            solid.Append($"\t\tside\n\t\t{{\n\t\t\t\"id\" \"{_id++}\"\n\t\t\t\"plane\" \"{string.Join(" ", face.Select(Corner))}\"\n\t\t\t\"material\" \"DEV/DEV_MEASUREGENERIC01\"\n\t\t}}\n");
        solid.Append("\t\teditor\n\t\t{\n");
        foreach (var name in visgroups)
            solid.Append($"\t\t\t\"visgroupid\" \"{VisgroupId(name)}\"\n");
        return solid.Append("\t\t}\n\t}\n").ToString();
    }

    private int VisgroupId(string name)
    {
        if (!_visgroups.Contains(name))
            _visgroups.Add(name);
        return _visgroups.IndexOf(name) + 1;
    }
}
