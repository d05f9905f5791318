/*
 * Parses Valve KeyValues text into a KvNode tree. A key followed by "{" opens a child node read
 * until "}"; any other following token becomes a string pair in the parent's Values. Tokens are
 * braces, quoted strings with \" and \\ escapes, or bare runs of non-space text, and // comments
 * run to the end of the line. KvNode then offers case-insensitive lookups over that tree.
 */
using System.Text;

namespace Lambda.CAT.AutoRadar.Vdf;

internal sealed class ValveKeyValues
{
    public static KvNode Parse(string text)
    {
        var parser = new KvParser(text);
        return parser.Parse();
    }

    /// <summary>
    /// Reads only the first two tokens of the line and ignores the rest; null when fewer than two
    /// exist. Braces count as tokens, so a line reading "a" { yields the pair ("a", "{").
    /// </summary>
    public static KeyValuePair<string, string>? TryReadFlatPair(string line)
    {
        var parser = new KvParser(line);
        return parser.TryPair();
    }
}

internal sealed class KvParser
{
    private readonly string _text;
    private int _pos;

    public KvParser(string text)
    {
        _text = text;
    }

    public KvNode Parse()
    {
        // Synthetic root holding every top-level pair and block.
        var root = new KvNode("__root__");
        while (TryReadToken(out var token))
            ReadAfterKey(root, token);
        return root;
    }

    public KeyValuePair<string, string>? TryPair()
    {
        if (!TryReadToken(out var key) || !TryReadToken(out var value))
            return null;
        return new KeyValuePair<string, string>(key, value);
    }

    private void ReadAfterKey(KvNode parent, string key)
    {
        // A key at end of input with no value is dropped.
        if (!TryReadToken(out var value))
            return;

        if (value == "{")
        {
            var child = new KvNode(key);
            parent.Children.Add(child);
            // A block ends at "}" or at end of input, so an unclosed block is not an error; nested
            // blocks recurse through ReadAfterKey.
            while (TryReadToken(out var next) && next != "}")
                ReadAfterKey(child, next);
        }
        else
        {
            // Duplicate keys are all kept in order; GetString returns the last one.
            parent.Values.Add(new KeyValuePair<string, string>(key, value));
        }
    }

    private bool TryReadToken(out string token)
    {
        SkipTrivia();
        // Assigned before the end-of-input check so the out parameter is always set.
        token = "";
        if (_pos >= _text.Length)
            return false;

        var c = _text[_pos];
        if (c is '{' or '}')
        {
            _pos++;
            token = c.ToString();
            return true;
        }

        // An unterminated quote runs to end of input. Only \" and \\ are decoded; other
        // backslashes stay, so "C:\dir" keeps its backslash.
        if (_text[_pos] == '"')
        {
            _pos++;
            var sb = new StringBuilder();
            while (_pos < _text.Length)
            {
                var quote = _text[_pos++];
                if (quote == '"')
                    break;
                if (quote == '\\' && _pos < _text.Length)
                {
                    var escaped = _text[_pos];
                    if (escaped is '"' or '\\')
                    {
                        _pos++;
                        sb.Append(escaped);
                        continue;
                    }
                }
                sb.Append(quote);
            }
            token = sb.ToString();
            return true;
        }

        // Bare tokens stop at whitespace or a brace, so key{ yields "key" then "{".
        var start = _pos;
        while (_pos < _text.Length && !char.IsWhiteSpace(_text[_pos]) && _text[_pos] is not ('{' or '}'))
            _pos++;
        token = _text[start.._pos];
        return token.Length > 0;
    }

    private void SkipTrivia()
    {
        while (_pos < _text.Length)
        {
            if (char.IsWhiteSpace(_text[_pos]))
            {
                _pos++;
            }
            else if (_pos + 1 < _text.Length && _text[_pos] == '/' && _text[_pos + 1] == '/')
            {
                // Stops at the newline, which the next pass skips as whitespace; // inside a
                // quoted token is never reached here.
                while (_pos < _text.Length && _text[_pos] != '\n')
                    _pos++;
            }
            else
            {
                break;
            }
        }
    }
}

internal sealed class KvNode
{
    public KvNode(string name)
    {
        Name = name;
    }

    public string Name { get; }
    public List<KeyValuePair<string, string>> Values { get; } = [];
    public List<KvNode> Children { get; } = [];

    public IEnumerable<KvNode> ChildrenNamed(string childName) =>
        Children.Where(c => c.Name.Equals(childName, StringComparison.OrdinalIgnoreCase));

    public KvNode? Child(string childName) => ChildrenNamed(childName).FirstOrDefault();

    /// <summary>
    /// Depth-first, pre-order, and excludes this node itself.
    /// </summary>
    public IEnumerable<KvNode> Descendants(string childName) =>
        Children.SelectMany(c => c.DescendantsAndSelf(childName));

    /// <summary>
    /// If no key matches, the default pair's Value is null, so the fallback is returned.
    /// </summary>
    public string GetString(string key, string fallback) =>
        Values.LastOrDefault(v => v.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value ?? fallback;

    public bool TryGetString(string key, out string value)
    {
        value = GetString(key, "");
        // An empty stored value counts as missing.
        return value.Length > 0;
    }

    public bool TryGetInt(string key, out int value) =>
        int.TryParse(GetString(key, ""), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value);

    private IEnumerable<KvNode> DescendantsAndSelf(string childName)
    {
        if (Name.Equals(childName, StringComparison.OrdinalIgnoreCase))
            yield return this;
        foreach (var child in Children)
            foreach (var item in child.DescendantsAndSelf(childName))
                yield return item;
    }
}
