using System.Text.Json;

namespace SpecialGuard;

/// <summary>
/// The guard's settings: a JSON file with camelCase keys, as in cheat-signatures.dat. A null path
/// or a missing file gives the defaults, all empty.
/// </summary>
public sealed class GuardConfig
{
    public string GameDir { get; init; } = "";
    /// <summary>Relative path under the game folder to its SHA-256 in hex.</summary>
    public Dictionary<string, string> FileHashes { get; init; } = new();
    public List<string> ExtraProcessSignatures { get; init; } = new();
    public List<string> ExtraWindowSignatures { get; init; } = new();
    public List<string> Allowlist { get; init; } = new();

    public static GuardConfig Load(string? path)
    {
        if (path == null || !File.Exists(path)) return new GuardConfig();
        var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        return JsonSerializer.Deserialize<GuardConfig>(File.ReadAllText(path), options) ?? new GuardConfig();
    }

    /// <summary>GameDir taken against the guard's own folder, which it is when GameDir is empty.</summary>
    public string ResolvedGameDir() => Path.Combine(AppContext.BaseDirectory, GameDir);
}
