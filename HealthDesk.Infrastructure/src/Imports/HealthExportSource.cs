using System.IO.Compression;

namespace HealthDesk.Infrastructure.Imports;

/// <summary>
/// The files of one Apple Health export: an export.zip, or an export.xml with its folders
/// (workout-routes, electrocardiograms) beside it.
/// </summary>
internal sealed class HealthExportSource : IDisposable
{
    private readonly FileStream _file;
    private readonly ZipArchive? _archive;
    private readonly ZipArchiveEntry? _exportEntry;
    private long _exportStart;

    private HealthExportSource(FileStream file, ZipArchive? archive, ZipArchiveEntry? exportEntry)
    {
        _file = file;
        _archive = archive;
        _exportEntry = exportEntry;
        TotalBytes = exportEntry?.CompressedLength ?? file.Length;
    }

    /// <summary>Stored size of export.xml (compressed in a zip); progress is measured against it.</summary>
    public long TotalBytes { get; }

    /// <summary>How much of the stored export.xml has been read; all of it once it is closed.</summary>
    public long BytesRead => _file.CanSeek ? Math.Clamp(_file.Position - _exportStart, 0, TotalBytes) : TotalBytes;

    /// <summary>
    /// Checks the path before anything is written: a missing file, another kind of file or a zip
    /// without export.xml fails here.
    /// </summary>
    public static HealthExportSource Open(string sourcePath)
    {
        var fullPath = Path.GetFullPath(sourcePath);
        if (!File.Exists(fullPath))
            throw new FileNotFoundException($"Die Exportdatei wurde nicht gefunden: {fullPath}", fullPath);
        var extension = Path.GetExtension(fullPath).ToLowerInvariant();
        if (extension is not ".zip" and not ".xml")
            throw new NotSupportedException("Bitte eine export.zip oder export.xml aus Apple Health auswählen.");

        var file = File.OpenRead(fullPath);
        if (extension == ".xml")
            return new HealthExportSource(file, null, null);
        ZipArchive archive;
        try
        {
            archive = new ZipArchive(file, ZipArchiveMode.Read);
        }
        catch (InvalidDataException ex)
        {
            file.Dispose();
            throw new InvalidDataException("Die Datei ist kein gültiges ZIP-Archiv.", ex);
        }

        // export_cda.xml sits beside export.xml, so the name must match exactly.
        var entry = archive.Entries.FirstOrDefault(x => x.Name.Equals("export.xml", StringComparison.OrdinalIgnoreCase));
        if (entry is not null)
            return new HealthExportSource(file, archive, entry);
        archive.Dispose();
        throw new InvalidDataException("Die ZIP-Datei enthält keine export.xml.");
    }

    /// <summary>The export.xml stream, read once from the start.</summary>
    public Stream OpenExportXml()
    {
        if (_exportEntry is null)
            return _file;
        // Opening the entry moves the file to the entry's data, where its bytes start.
        var stream = _exportEntry.Open();
        _exportStart = _file.Position;
        return stream;
    }

    /// <summary>
    /// The files with this extension in a folder of the export, e.g. ("workout-routes", ".gpx"),
    /// by file name.
    /// </summary>
    public IEnumerable<(string Name, Func<Stream> Open)> Files(string folder, string extension)
    {
        if (_archive is not null)
        {
            foreach (var entry in _archive.Entries)
            {
                var parts = entry.FullName.Replace('\\', '/').Split('/');
                if (parts.Length >= 2 && parts[^2].Equals(folder, StringComparison.OrdinalIgnoreCase)
                    && entry.Name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                    yield return (entry.Name, entry.Open);
            }

            yield break;
        }

        var directory = Path.Combine(Path.GetDirectoryName(_file.Name)!, folder);
        if (!Directory.Exists(directory))
            yield break;
        foreach (var path in Directory.EnumerateFiles(directory, "*" + extension).Order(StringComparer.Ordinal))
            yield return (Path.GetFileName(path), () => File.OpenRead(path));
    }

    public void Dispose()
    {
        _archive?.Dispose();
        _file.Dispose();
    }
}
