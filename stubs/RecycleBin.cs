// Stand-in for the Windows Recycle Bin, which can't be had here: a recycled file is moved into
// a "Recycle Bin" folder (the App puts it in the data folder) under a free name. The history row
// records where it went, so UndoService brings it back like a move.
namespace SelviMex.Infrastructure.Engine;

public sealed class RecycleBin
{
    private readonly string _folder;

    public RecycleBin(string folder) => _folder = folder ?? throw new ArgumentNullException(nameof(folder));

    /// <summary>Moves the file into the bin and returns its path there.</summary>
    public string Recycle(string path)
    {
        Directory.CreateDirectory(_folder);
        string target = RuleEngine.FirstFreePath(_folder, Path.GetFileName(path));
        File.Move(path, target);
        return target;
    }
}
