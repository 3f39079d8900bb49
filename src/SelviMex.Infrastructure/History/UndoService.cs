using SelviMex.Core.Rules;

namespace SelviMex.Infrastructure.History;

/// <summary>
/// NotFound also covers rows that exist but have nothing to undo.
/// </summary>
public enum UndoResult { Restored, AlreadyUndone, NotFound, Failed }

/// <summary>Reverses what the engine did: a move, rename or recycle goes back; a copy is deleted.</summary>
public sealed class UndoService
{
    private readonly HistoryStore _history;
    private readonly Action<string>? _restoring;

    /// <param name="restoring">Told each path a file is about to be put back at, so the engine
    /// does not take it for a new file.</param>
    public UndoService(HistoryStore history, Action<string>? restoring = null)
    {
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _restoring = restoring;
    }

    public UndoResult UndoSingle(long id)
    {
        HistoryRow? row = _history.Find(id);
        if (row?.Outcome == Outcomes.Undone) return UndoResult.AlreadyUndone;
        // Preview, skipped, failed, undo-failed and Notify rows all answer NotFound.
        if (row is not { Outcome: Outcomes.Ok, DestinationPath: { } destination }) return UndoResult.NotFound;

        try
        {
            // Nothing is overwritten: a missing file or a taken original path fails the undo.
            if (!File.Exists(destination))
                throw new IOException($"The file is no longer at {destination}.");
            if (row.ActionType == ActionType.Copy)
            {
                // Undoing a copy removes the copy; the original stays where it was.
                File.Delete(destination);
            }
            else
            {
                if (File.Exists(row.SourcePath) || Directory.Exists(row.SourcePath))
                    throw new IOException($"{row.SourcePath} is taken by another file.");
                // Recreates the original folder if it was removed since.
                Directory.CreateDirectory(Path.GetDirectoryName(row.SourcePath)!);
                // Called before the move, so the engine ignores the restored file's events.
                _restoring?.Invoke(row.SourcePath);
                File.Move(destination, row.SourcePath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _history.SetOutcome(id, Outcomes.UndoFailed, ex.Message);
            return UndoResult.Failed;
        }

        // Success keeps the row's Detail; a failed undo replaced it with the error.
        _history.SetOutcome(id, Outcomes.Undone, row.Detail);
        return UndoResult.Restored;
    }

    /// <summary>Undoes a run's undoable rows, newest first.</summary>
    public (int restored, int failed) UndoRun(string runId)
    {
        int restored = 0, failed = 0;
        // Newest first: for a move followed by a rename, the rename is reversed before the move,
        // each from its own destination back to its source.
        foreach (HistoryRow row in _history.RunRows(runId))
        {
            // Rows with nothing to undo answer NotFound or AlreadyUndone and count neither way.
            switch (UndoSingle(row.Id))
            {
                case UndoResult.Restored: restored++; break;
                case UndoResult.Failed: failed++; break;
            }
        }
        return (restored, failed);
    }
}
