/*
 * Writes INI text to a per-instance temporary file and loads it into IniFile, then checks
 * Sections, GetKeys and the indexers. The tests pin down several parsing rules: lines before any
 * header or without '=' are dropped, a value is split at its first '=', and repeated sections
 * merge with the last duplicate key winning. They also cover lookups of empty or missing entries,
 * a reload replacing earlier data, and the encoding passed to LoadFileAsync.
 */
using System.Text;
using INIParser;
using Xunit;

public class IniFileTests : IDisposable
{
    /// <summary>
    /// GetTempFileName creates the file empty. Each test overwrites it, and Dispose deletes it.
    /// </summary>
    private readonly string _path = Path.GetTempFileName();

    public void Dispose() => File.Delete(_path);

    /// <summary>
    /// Rewrites the temporary file before every load, so one path serves all scenarios.
    /// </summary>
    private IniFile Load(string text)
    {
        File.WriteAllText(_path, text);
        var ini = new IniFile();
        ini.LoadFile(_path);
        return ini;
    }

    [Fact]
    public void LoadFile_GivesValuesSectionsAndKeys()
    {
        var ini = Load("[db]\nhost=localhost\nport = 5432\n[app]\nname=demo\n");

        Assert.Equal(new[] { "db", "app" }, ini.Sections);
        Assert.Equal(new[] { "host", "port" }, ini.GetKeys("db"));
        Assert.Equal("localhost", ini["db", "host"]);
        Assert.Equal("5432", ini["db", "port"]);
        Assert.Equal("demo", ini["app", "name"]);
    }

    [Fact]
    public void Parsing_SkipsCommentsBlanksAndStrayLines()
    {
        // orphan=1 comes before any header and is dropped. a=b=c splits at the first '=', giving
        // key a with value b=c. The line with no '=' and the whitespace-only lines add nothing.
        var ini = Load("orphan=1\n\n; comment\n   ; indented comment\n[s]\n  a=b=c\nno equals sign\n   \n");

        Assert.Equal(new[] { "s" }, ini.Sections);
        Assert.Equal(new[] { "a" }, ini.GetKeys("s"));
        Assert.Equal("b=c", ini["s", "a"]);
    }

    [Fact]
    public void Parsing_MergesRepeatedSectionsAndKeepsLastDuplicateKey()
    {
        // The second [s] adds to the first instead of starting over. k becomes 3 but keeps its
        // first position, x survives, and s stays ahead of t.
        var ini = Load("[s]\nk=1\nx=a\n[t]\ny=2\n[s]\nk=3\n");

        Assert.Equal(new[] { "s", "t" }, ini.Sections);
        Assert.Equal(new[] { "k", "x" }, ini.GetKeys("s"));
        Assert.Equal("3", ini["s", "k"]);
        Assert.Equal("a", ini["s", "x"]);
    }

    [Fact]
    public void Parsing_ReadsHeaderWithTrailingWhitespace()
    {
        // Trailing spaces after ']' still count as a header. The null for a/host shows that host
        // went to net, not to a.
        var ini = Load("[a]\nk=1\n[net]   \nhost=h\n");

        Assert.Equal(new[] { "a", "net" }, ini.Sections);
        Assert.Equal("h", ini["net", "host"]);
        Assert.Null(ini["a", "host"]);
    }

    [Fact]
    public void Lookups_GiveDefaultsNullAndEmptyForMissingEntries()
    {
        var ini = Load("[s]\nempty=\nset=v\n");

        Assert.Equal("d", ini["s", "missing", "d"]);
        // A key with an empty value takes the default just as a missing key does. Without a
        // default, a missing key or section gives null.
        Assert.Equal("d", ini["s", "empty", "d"]);
        Assert.Equal("v", ini["s", "set", "d"]);
        Assert.Null(ini["s", "missing"]);
        Assert.Null(ini["nosection", "set"]);
        Assert.Empty(ini.GetKeys("nosection"));
    }

    [Fact]
    public void SecondLoad_ReplacesEarlierData()
    {
        var ini = Load("[old]\nk=1\n");
        Assert.Equal(new[] { "old" }, ini.Sections);

        File.WriteAllText(_path, "[new]\nk=2\n");
        // Loading the same object again clears the old sections instead of merging into them.
        ini.LoadFile(_path);

        Assert.Equal(new[] { "new" }, ini.Sections);
        Assert.Null(ini["old", "k"]);
        Assert.Equal("2", ini["new", "k"]);
    }

    [Fact]
    public async Task LoadFileAsync_UsesTheGivenEncoding()
    {
        // In Latin-1, ü is a single byte that is not valid UTF-8 on its own, so reading it back
        // correctly depends on the encoding passed.
        File.WriteAllText(_path, "[s]\ncity=Zürich\n", Encoding.Latin1);
        var ini = new IniFile();

        await ini.LoadFileAsync(_path, Encoding.Latin1);

        Assert.Equal("Zürich", ini["s", "city"]);
    }
}
