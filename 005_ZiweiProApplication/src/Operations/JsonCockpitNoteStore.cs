/*
 * Keeps each customer's live-reading notes in one indented JSON file, keyed by customer id. Load
 * gives an empty list for a missing file or an unknown customer. Append, Update and Delete read the
 * file, change that customer's list and rewrite the whole file, creating its directory first.
 * Update throws when no note has the entry's id, so the caller can report the failure.
 */
using System.Text.Json;

namespace ZiweiPro.Application.Operations;

public interface ICockpitNoteStore
{
    IReadOnlyList<CockpitNoteEntry> Load(string customerId);

    void Append(string customerId, CockpitNoteEntry entry);

    void Update(string customerId, CockpitNoteEntry entry);

    void Delete(string customerId, string entryId);
}

public sealed class JsonCockpitNoteStore : ICockpitNoteStore
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly string _path;

    public JsonCockpitNoteStore(string path)
    {
        _path = path;
    }

    public IReadOnlyList<CockpitNoteEntry> Load(string customerId)
        => ReadAll().TryGetValue(customerId, out var notes) ? notes : [];

    public void Append(string customerId, CockpitNoteEntry entry)
        => Change(customerId, notes => notes.Add(entry));

    public void Update(string customerId, CockpitNoteEntry entry)
        => Change(customerId, notes =>
        {
            var index = notes.FindIndex(n => n.EntryId == entry.EntryId);
            if (index < 0) throw new KeyNotFoundException("メモが見つかりません: " + entry.EntryId);
            notes[index] = entry;
        });

    public void Delete(string customerId, string entryId)
        => Change(customerId, notes => notes.RemoveAll(n => n.EntryId == entryId));

    private Dictionary<string, List<CockpitNoteEntry>> ReadAll()
    {
        if (!File.Exists(_path)) return new();
        return JsonSerializer.Deserialize<Dictionary<string, List<CockpitNoteEntry>>>(File.ReadAllText(_path), Options) ?? new();
    }

    private void Change(string customerId, Action<List<CockpitNoteEntry>> change)
    {
        var all = ReadAll();
        if (!all.TryGetValue(customerId, out var notes)) all[customerId] = notes = [];
        change(notes);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, JsonSerializer.Serialize(all, Options));
    }
}
