/*
 * Loads and saves AppSettings and the list of unfinished queue paths as indented JSON in one
 * folder, which tests can override through the constructor; the load methods catch every exception
 * and fall back to defaults or an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace FreeVideoConverter.Services;

// settings.json and recovery.json (the queue not yet done) in the user's application-data folder.
public sealed class SettingsService(string? folder = null)
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    private readonly string _folder = folder ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FreeVideoConverter");

    public AppSettings Load()
    {
        // A missing or broken file, or a literal null, yields default settings.
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Path.Combine(_folder, "settings.json"))) ?? new(); }
        catch { return new(); }
    }

    public void Save(AppSettings settings) => Write("settings.json", settings);

    public void SaveRecovery(IEnumerable<string> paths) => Write("recovery.json", paths);

    public IReadOnlyList<string> LoadRecovery()
    {
        // Paths whose files no longer exist are dropped.
        try { return JsonSerializer.Deserialize<string[]>(File.ReadAllText(Path.Combine(_folder, "recovery.json")))!.Where(File.Exists).ToList(); }
        catch { return []; }
    }

    private void Write<T>(string name, T value)
    {
        // Creates the folder first; write errors are not caught and reach the caller.
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Path.Combine(_folder, name), JsonSerializer.Serialize(value, Indented));
    }
}
