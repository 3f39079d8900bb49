using SelviMex.Infrastructure.Persistence;

namespace SelviMex.Infrastructure.History;

/// <summary>
/// Every row the engine logged, kept as one JSON file. The engine appends from its thread while
/// the history view reads and undoes from the UI thread, so every call takes the same lock.
/// </summary>
public sealed class HistoryStore
{
    /// <summary>How far back "recently" reaches for a rule's preview count.</summary>
    public static readonly TimeSpan RecentWindow = TimeSpan.FromDays(7);

    private readonly JsonStore<List<HistoryRow>> _file;
    private readonly object _gate = new();
    /// <summary>
    /// Loaded at first use inside the lock and kept in memory; every change rewrites the file.
    /// </summary>
    private List<HistoryRow>? _rows;

    public HistoryStore(string path) => _file = new JsonStore<List<HistoryRow>>(path);

    /// <summary>
    /// Read only under _gate.
    /// </summary>
    private List<HistoryRow> Rows => _rows ??= _file.LoadOrDefault(new List<HistoryRow>());

    /// <summary>Adds a run's rows, giving each the next id.</summary>
    public void Append(IEnumerable<HistoryRow> rows)
    {
        lock (_gate)
        {
            // Rows are only appended, so the last one holds the highest id. Example: last id 41
            // gives new rows 42 and 43; an empty history starts at 1.
            long next = Rows.Count == 0 ? 1 : Rows[^1].Id + 1;
            foreach (HistoryRow row in rows) Rows.Add(row with { Id = next++ });
            _file.Save(Rows);
        }
    }

    /// <summary>A page of rows, newest first, optionally of one folder and one rule.</summary>
    public IReadOnlyList<HistoryRow> QueryPageFiltered(int skip, int take, string? folderId, string? ruleId)
    {
        lock (_gate)
        {
            // Ids are compared as Guid.ToString(): lowercase and hyphenated. A string in any other
            // form matches nothing.
            return Rows.AsEnumerable().Reverse()
                .Where(r => (folderId is null || r.FolderId.ToString() == folderId) && (ruleId is null || r.RuleId.ToString() == ruleId))
                .Skip(skip).Take(take).ToList();
        }
    }

    public HistoryRow? Find(long id)
    {
        lock (_gate) return Rows.Find(r => r.Id == id);
    }

    /// <summary>A run's rows, newest first.</summary>
    public IReadOnlyList<HistoryRow> RunRows(string runId)
    {
        // ToList inside the lock, so the caller enumerates a copy.
        lock (_gate) return Rows.Where(r => r.RunId == runId).Reverse().ToList();
    }

    /// <summary>How many actions a preview rule logged within <see cref="RecentWindow"/>.</summary>
    public int RecentDryRunCount(Guid ruleId)
    {
        DateTime since = DateTime.UtcNow - RecentWindow;
        lock (_gate) return Rows.Count(r => r.RuleId == ruleId && r.Outcome == Outcomes.DryRun && r.TimeUtc >= since);
    }

    /// <summary>Records an undo's outcome on its row.</summary>
    public void SetOutcome(long id, string outcome, string? detail)
    {
        lock (_gate)
        {
            int index = Rows.FindIndex(r => r.Id == id);
            // An unknown id is ignored and nothing is saved.
            if (index < 0) return;
            // Rows are immutable, so the changed row replaces the old one.
            Rows[index] = Rows[index] with { Outcome = outcome, Detail = detail };
            _file.Save(Rows);
        }
    }
}
