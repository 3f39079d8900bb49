namespace SelviMex.Core.Rules;

/// <summary>What a condition reads of a file.</summary>
public sealed record FileMeta(string FullPath, string Name, string Extension, long LengthBytes, DateTime LastWriteTimeUtc)
{
    /// <summary>
    /// Length and write time are read once here; conditions never see later changes to the file.
    /// </summary>
    public static FileMeta From(FileInfo file)
        => new(file.FullName, file.Name, ExtensionToken(file.Name), file.Length, file.LastWriteTimeUtc);

    /// <summary>The extension lowercase with its dot; "." for a file that has none.</summary>
    public static string ExtensionToken(string fileName)
    {
        // ToLowerInvariant gives the same result on every locale. Example: "Photo.JPG" gives
        // ".jpg".
        string extension = Path.GetExtension(fileName).ToLowerInvariant();
        // Example: "Makefile" gives ".", so an extensionless file still has a token to compare.
        return extension.Length == 0 ? "." : extension;
    }
}
