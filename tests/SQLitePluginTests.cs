/*
 * Tests the SQLite plug-in through the interfaces the host calls. Each query test builds an
 * SQLiteQuery call entry, evaluates it against a worksheet in a new temporary folder, and compares
 * the printed result. Databases are created beside the worksheet and passed by file name only.
 * Other tests check that exactly one function is registered, and that start-up writes the bundled
 * provider dll and a log that shutdown removes.
 */
using System;
using System.IO;
using SMath.Manager;
using SMath.Math;
using Xunit;
using Plugin = SQLitePlugin.SQLitePlugin;

// one class: start-up rewrites the provider dll that the queries load, so these tests never run side by side
public class SQLitePluginTests {

    static readonly string Folder = Directory.CreateTempSubdirectory().FullName;
    static readonly Store Worksheet = new Store { FileName = Path.Combine(Folder, "worksheet.sm") };

    static Entry Call(string function, params string[] args) {
        var terms = Array.ConvertAll(args, x => new Term("\"" + x + "\"", TermType.Operand, 0));
        return Entry.Create([.. terms, new Term(function, TermType.Function, args.Length)]);
    }

    static string Query(Plugin plugin, string path, string query) {
        Assert.True(plugin.TryEvaluateExpression(Call("SQLiteQuery", path, query), Worksheet, out Entry result));
        return result.ToString();
    }

    [Fact]
    public void QueryReturnsTheRowsOfAFreshDatabase() {
        // File.Create leaves an empty file, which SQLite then opens as a new database.
        File.Create(Path.Combine(Folder, "fresh.db")).Dispose();
        using var plugin = new Plugin();
        Query(plugin, "fresh.db", "CREATE TABLE fruit (name TEXT, count INTEGER, price REAL)");
        Query(plugin, "fresh.db", "INSERT INTO fruit VALUES ('apple', 3, 1.25), (NULL, NULL, 0.5)");
        // mat lists the cells row by row and then the row and column counts: two rows of three
        // give six values followed by 2, 3. SQL NULL comes out as the symbol 'NULL, text stays
        // quoted and numbers are bare.
        Assert.Equal("mat(\"apple\", 3, 1.25, 'NULL, 'NULL, 0.5, 2, 3)", Query(plugin, "fresh.db", "SELECT * FROM fruit"));
    }

    [Fact]
    public void QueryRules() {
        File.Create(Path.Combine(Folder, "rules.db")).Dispose();
        using var plugin = new Plugin();
        // A query that returns no rows yields an empty 0 by 0 matrix rather than failing.
        Assert.Equal("matrix(0, 0)", Query(plugin, "rules.db", "SELECT 1 WHERE 0"));
        var error = Assert.ThrowsAny<Exception>(() => Query(plugin, "missing.db", "SELECT 1"));
        Assert.Contains("unable to open database file", error.Message);
        // A missing argument, another function name and a plain operand are each declined with
        // false and a null result, not with an exception.
        foreach (var entry in new[] { Call("SQLiteQuery", "rules.db"), Call("sin", "rules.db", "SELECT 1"), Entry.Create([new Term("x", TermType.Operand, 0)]) }) {
            Assert.False(plugin.TryEvaluateExpression(entry, Worksheet, out Entry result));
            Assert.Null(result);
        }
    }

    [Fact]
    public void RegisterHandsTheHostSQLiteQuery() {
        using var plugin = new Plugin();
        TermInfo info = Assert.Single(plugin.GetTermsHandled(new SessionProfile()));
        Assert.Equal(("SQLiteQuery", TermType.Function), (info.Text, info.Type));
        Assert.Equal([ArgumentSections.String, ArgumentSections.String], Array.ConvertAll(info.Arguments, x => x.Section));
    }

    [Fact]
    public void StartUpExportsTheProviderAndLogsAndShutDownDeletesTheLog() {
        var plugin = new Plugin();
        string provider = Path.Combine(Path.GetDirectoryName(Plugin.ExecAssembly.Location), "System.Data.SQLite.dll");
        File.Delete(provider);
        plugin.Initialize();
        var embedded = new MemoryStream();
        // The expected bytes come from the embedded resource that matches the running process's
        // bitness.
        Plugin.ExecAssembly.GetManifestResourceStream(Environment.Is64BitProcess ? "System.Data.SQLite.x64.dll" : "System.Data.SQLite.x86.dll").CopyTo(embedded);
        Assert.Equal(embedded.ToArray(), File.ReadAllBytes(provider));
        Assert.Contains(File.ReadAllLines(Plugin.LogFile), x => x.Contains("[INFO ] [Plugin.Initialize()] SQLitePlugin, version 1.0."));
        plugin.Dispose();
        Assert.False(File.Exists(Plugin.LogFile));
    }
}
