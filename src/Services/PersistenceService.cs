/*
 * Loads and saves AppState as indented JSON in state.json, under a directory that defaults to a
 * BelraTix folder in local application data. Load returns a new AppState when the file is missing,
 * deserializes to null or fails to read. Save swallows every error.
 */
using System.IO;
using System.Text.Json;
using BelraTix.Models;

namespace BelraTix.Services;

public static class PersistenceService
{
    private static string DirectoryPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelraTix");
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static AppState Load(string? directory = null)
    {
        var path = Path.Combine(directory ?? DirectoryPath, "state.json");
        try
        {
            if (!File.Exists(path)) return new();
            return JsonSerializer.Deserialize<AppState>(File.ReadAllText(path), Options) ?? new();
        }
        catch
        {
            return new();
        }
    }

    public static void Save(AppState state, string? directory = null)
    {
        directory ??= DirectoryPath;
        var path = Path.Combine(directory, "state.json");
        try
        {
            Directory.CreateDirectory(directory);
            // The JSON is written to a temporary file and then moved over state.json, so the old
            // file is replaced only after the full text is written.
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(state, Options));
            File.Move(temp, path, true);
        }
        catch
        {
            // A failed local settings write must not interrupt the table.
        }
    }
}
