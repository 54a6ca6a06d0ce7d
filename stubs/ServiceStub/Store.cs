// Part of the stand-in for the NorneVik service (see Program.cs): its state — accounts, sessions and
// everything kept per user — in memory, and in one JSON file when --state names one.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ServiceStub;

public sealed class User
{
    public string Id { get; set; } = "";
    public string? Username { get; set; }
    public string? Email { get; set; }
    public string? DisplayName { get; set; }
    public string? PasswordHash { get; set; }
    public string? RecoveryHash { get; set; }
    public bool OnboardingCompleted { get; set; }
    public int Suggestions { get; set; }
    public Dictionary<string, JsonElement> Settings { get; set; } = new();
    public List<TermEntry> Terms { get; set; } = new();
    public List<NotKeptRow> NotKept { get; set; } = new();
    public List<Take> Takes { get; set; } = new();
    public List<ScoreRow> Scores { get; set; } = new();
    public List<Coached> Coached { get; set; } = new();
}

/// <summary>One finished dictation.</summary>
public sealed class Take
{
    public string Id { get; set; } = "";
    public DateTime At { get; set; }
    public double Seconds { get; set; }
    public int Words { get; set; }
    public string? App { get; set; }
    public string Text { get; set; } = "";
    [JsonIgnore] public string Day => At.ToString("yyyy-MM-dd");
}

/// <summary>One text the coach was asked about; <see cref="Stored"/> ones feed skills and learning.</summary>
public sealed class Coached
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    public string? RecordId { get; set; }
    public string? App { get; set; }
    public DateTime At { get; set; }
    public bool Stored { get; set; }
    public int Attempt { get; set; }
    [JsonIgnore] public string Day => At.ToString("yyyy-MM-dd");
    [JsonIgnore] public int Words => Rules.WordCount(Text);
}

public sealed class ScoreRow
{
    public string Id { get; set; } = "";
    public DateTime At { get; set; }
    public string Text { get; set; } = "";
    public int Words { get; set; }
    public int AudioMs { get; set; }
    [JsonIgnore] public string Day => At.ToString("yyyy-MM-dd");
}

/// <summary>A dictionary term in the client's DictionaryEntry wire shape.</summary>
public sealed class TermEntry
{
    public string Term { get; set; } = "";
    public string Source { get; set; } = "manual";
    public string LastUsedAt { get; set; } = "";
    public int UseCount { get; set; }
    public string? Category { get; set; }
    public string? CategoryBy { get; set; }
    public string? Provenance { get; set; }
    public string[] HeardAs { get; set; } = [];
    public string State { get; set; } = "active";
    public bool ListenOnly { get; set; }
    public int FixCount { get; set; }
    public string? RestsAt { get; set; }
    public string? PurgesAt { get; set; }
    public TermWhyRow? Why { get; set; }
}

public sealed record TermWhyRow
{
    public string Decision { get; init; } = "keep";
    public string Reason { get; init; } = "";
    public int GateVersion { get; init; } = 1;
    public TermEvidence Evidence { get; init; } = new();
    public bool Bounded { get; init; } = true;
    public string? JudgedAt { get; init; }
}

public sealed record TermEvidence
{
    public int Fixes { get; init; }
    public int Days { get; init; }
    public string[] Apps { get; init; } = [];
    public int Removals { get; init; }
}

public sealed class NotKeptRow
{
    public string Form { get; set; } = "";
    public string Status { get; set; } = "waiting";
    public string Reason { get; set; } = "";
    public string? Category { get; set; }
    public int Sightings { get; set; }
    public string? LastSeenAt { get; set; } = "";
}

public sealed class Data
{
    public List<User> Users { get; set; } = new();
    /// <summary>SHA-256 of each bearer token → user id; the tokens themselves are never kept.</summary>
    public Dictionary<string, string> Tokens { get; set; } = new();
    public Dictionary<string, int> ReportSeq { get; set; } = new();
    public List<JsonObject> Reports { get; set; } = new();
    public List<JsonObject> Diagnostics { get; set; } = new();
    public List<JsonObject> Metrics { get; set; } = new();
}

public sealed class Store
{
    readonly string? _path;
    public Data Data { get; }

    public Store(string? path)
    {
        _path = path;
        Data = path is not null && File.Exists(path) ? JsonSerializer.Deserialize<Data>(File.ReadAllBytes(path), Service.Json) ?? new() : new();
    }

    public void Save()
    {
        if (_path is null) return;
        var temp = _path + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(Data, Service.Json));
        File.Move(temp, _path, true);
    }

    static string Hash(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    public User? UserFor(string authorization)
        => authorization.StartsWith("Bearer ", StringComparison.Ordinal)
            && Data.Tokens.TryGetValue(Hash(authorization[7..].Trim()), out var id) ? Data.Users.FirstOrDefault(u => u.Id == id) : null;

    public string NewToken(User u)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Data.Tokens[Hash(token)] = u.Id;
        return token;
    }

    public void DropToken(string authorization) => Data.Tokens.Remove(Hash(authorization.Length > 7 ? authorization[7..].Trim() : ""));

    public User AddUser(User u)
    {
        u.Id = "u_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        Data.Users.Add(u);
        return u;
    }

    public void DeleteUser(User u)
    {
        Data.Users.Remove(u);
        foreach (var key in Data.Tokens.Where(t => t.Value == u.Id).Select(t => t.Key).ToList()) Data.Tokens.Remove(key);
    }

    public User? ByUsername(string name) => Data.Users.FirstOrDefault(u => string.Equals(u.Username, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The code as the client normalises it: capitals, no spaces or dashes, O read as 0, I and L as 1.</summary>
    static string Normalized(string code)
        => new(code.ToUpperInvariant().Where(ch => ch is not (' ' or '-')).Select(ch => ch switch { 'O' => '0', 'I' or 'L' => '1', _ => ch })
            .Where(char.IsLetterOrDigit).ToArray());

    public User? ByRecovery(string code)
        => Normalized(code) is { Length: 16 } n ? Data.Users.FirstOrDefault(u => u.RecoveryHash == Hash(n)) : null;

    /// <summary>A new 16-character recovery code (no O, I or L, which read as digits); only its hash is kept.</summary>
    public string NewRecoveryCode(User u)
    {
        const string alphabet = "0123456789ABCDEFGHJKMNPQRSTUVWXYZ";
        var code = new string(RandomNumberGenerator.GetItems<char>(alphabet, 16));
        u.RecoveryHash = Hash(code);
        return string.Join("-", code.Chunk(4).Select(c => new string(c)));
    }
}
