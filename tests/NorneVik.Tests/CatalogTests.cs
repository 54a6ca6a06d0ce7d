using System.Text.RegularExpressions;
using NorneVik.Localization;
using Xunit;

namespace NorneVik.Tests;

/// <summary>The embedded string catalogs against the keys the code names.</summary>
public class CatalogTests
{
    /// <summary>A literal key passed to L.T, L.In or TermStore's T.</summary>
    static readonly Regex Call = new(@"(?<![\w.])(?:L\.)?T\(\s*""((?:[^""\\]|\\.)*)""\s*[,)]|\bL\.In\([^,()]+,\s*""((?:[^""\\]|\\.)*)""\s*[,)]");

    [Fact]
    public void EveryLiteralKeyHasAnEntryTakingTheKeysArguments()
    {
        var keys = Directory.EnumerateFiles(Path.Combine(TestHost.Root, "src"), "*.cs", SearchOption.AllDirectories)
            .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .SelectMany(f => Call.Matches(File.ReadAllText(f)))
            .Select(m => Regex.Unescape(m.Groups[m.Groups[1].Success ? 1 : 2].Value))
            .ToHashSet();
        Assert.True(keys.Count > 1000, $"only {keys.Count} keys found");
        var faults = keys.Where(key =>
        {
            var catalog = L.MacCatalog.Contains(key) ? L.MacCatalog : L.WindowsCatalog;
            var entry = catalog.EntryFor(key, catalog.SourceLanguage);
            return entry is null || !(entry.Plural?.Values ?? [entry.Single!]).All(f => Takes(f, StringCatalog.ArgumentCount(key)));
        }).Order().ToList();
        Assert.Empty(faults);
    }

    /// <summary>Whether a compiled entry uses exactly n arguments: it formats with n and, when n > 0, not with n - 1.</summary>
    static bool Takes(string format, int n)
    {
        bool Fits(int count) { try { _ = string.Format(format, new object?[count]); return true; } catch (FormatException) { return false; } }
        return Fits(n) && (n == 0 || !Fits(n - 1));
    }
}
