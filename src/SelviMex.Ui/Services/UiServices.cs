using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace SelviMex.Ui.Services;

/// <summary>Shows the user a short message.</summary>
public interface IUiNotifier
{
    void Show(string title, string message);
}

/// <summary>Shows messages in the main window; safe to call from any thread, such as the engine's.</summary>
public sealed class UiNotifier : IUiNotifier
{
    private WindowNotificationManager? _manager;

    /// <summary>Messages shown before a window is attached are dropped.</summary>
    public void Attach(TopLevel window) => _manager = new WindowNotificationManager(window) { MaxItems = 3 };

    public void Show(string title, string message)
        => Dispatcher.UIThread.Post(() => _manager?.Show(new Notification(title, message)));
}

/// <summary>Asks the user for a folder through the window's own picker.</summary>
public sealed class FolderPicker
{
    public static FolderPicker Default { get; } = new();

    /// <summary>The chosen folder's path; null when cancelled.</summary>
    public async Task<string?> PickFolderAsync(Window owner, string title)
    {
        IReadOnlyList<IStorageFolder> picked = await owner.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = title, AllowMultiple = false });
        // A folder with no local path also gives null, the same as a cancel.
        return picked.Count == 1 ? picked[0].TryGetLocalPath() : null;
    }
}

/// <summary>The user's well-known folders, offered by the first-run onboarding.</summary>
public static class ShellFolders
{
    /// <summary>
    /// SpecialFolder has no Downloads entry, so the path is built under the user profile.
    /// </summary>
    public static string Downloads()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    public static string Desktop() => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
}
