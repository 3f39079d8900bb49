namespace SelviMex.Infrastructure.Engine;

/// <summary>What the UI asks of the engine. Both calls hand their work to the engine thread and return at once.</summary>
public interface IEngineControl
{
    /// <summary>Raised from the engine thread.</summary>
    event Action<StatusEvent> Status;

    /// <summary>Reads the folders and rules again and watches every enabled folder.</summary>
    void ReloadRules();

    /// <summary>Queues every file of every enabled folder as one run; returns the folders queued.</summary>
    IReadOnlyList<string> TidyNowAll();
}

/// <summary>
/// StoragePausedLine: a watched folder is missing or lost its watcher. Resumed: it came back, or it
/// left the list, in which case Payload is "".
/// </summary>
public enum StatusKind { HistoryRefreshNeeded, StoragePausedLine, Resumed, TrialExpired }

/// <summary>For a pause or a resume, the folder's Id, with its path as Payload.</summary>
public sealed record StatusEvent(StatusKind Kind, Guid FolderId = default, string Payload = "");
