/*
 * Appends log lines from all loggers the provider creates to one file in a given directory and
 * rotates that file by size. The provider owns a single writer shared by every logger. The writer
 * opens the file on demand and flushes after each line. Once the size limit is reached it closes
 * the file, prunes older rotated files and renames the file with a timestamp, so the next write
 * starts a new file under the base name.
 */
using Microsoft.Extensions.Logging;

namespace PelreTo.CLI.Logging;

public class FileLoggerProvider : ILoggerProvider
{
    private readonly FileLoggerWriter _writer;

    public FileLoggerProvider(string logDirectory, int maxFileSizeBytes = 5 * 1024 * 1024, int maxFileCount = 5)
    {
        // The active file is always "pelreto-cli.log" in the given directory.
        _writer = new FileLoggerWriter(logDirectory, "pelreto-cli.log", maxFileSizeBytes, maxFileCount);
    }

    public ILogger CreateLogger(string categoryName)
    {
        return new FileLogger(categoryName, _writer);
    }

    public void Dispose()
    {
        _writer.Dispose();
    }
}

public sealed class FileLoggerWriter : IDisposable
{
    private readonly string _logDirectory;
    private readonly string _baseFileName;
    private readonly long _maxFileSizeBytes;
    private readonly int _maxFileCount;
    private StreamWriter? _currentWriter;
    private string? _currentFilePath;
    private readonly Lock _lock = new();

    public FileLoggerWriter(string logDirectory, string baseFileName, long maxFileSizeBytes, int maxFileCount)
    {
        _logDirectory = logDirectory;
        _baseFileName = baseFileName;
        _maxFileSizeBytes = maxFileSizeBytes;
        _maxFileCount = maxFileCount;
        Directory.CreateDirectory(_logDirectory);
    }

    public void WriteLine(string line)
    {
        lock (_lock)
        {
            EnsureWriter();
            _currentWriter!.WriteLine(line);
            // Flushing before the size check lets FileInfo see the line just written.
            _currentWriter.Flush();

            CheckRotation();
        }
    }

    private void EnsureWriter()
    {
        // The open writer is reused only while the file still exists; if the file is gone, a new
        // handle is opened under the base name.
        if (_currentWriter != null && _currentFilePath != null && File.Exists(_currentFilePath))
            return;

        _currentFilePath = Path.Combine(_logDirectory, _baseFileName);
        // Append mode keeps content from earlier runs, and FileShare.Read lets other processes
        // read the log while it is open.
        var fs = new FileStream(_currentFilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
        _currentWriter = new StreamWriter(fs) { AutoFlush = false };
    }

    private void CheckRotation()
    {
        if (_currentFilePath == null || !File.Exists(_currentFilePath)) return;

        var fi = new FileInfo(_currentFilePath);
        // The check follows the write, so a file may pass the limit by one line; with the 5 MB
        // default, any file of at least 5,242,880 bytes rotates.
        if (fi.Length < _maxFileSizeBytes) return;

        // The writer is closed before the rename below, and clearing it makes the next write open
        // a fresh file.
        _currentWriter!.Dispose();
        _currentWriter = null;

        // Rotate existing logs
        RotateFiles();

        // Current file will be created on next write
        _currentFilePath = null;
    }

    /// <summary>
    /// Sorting by name puts older timestamps first. Pruning leaves one fewer rotated file than the
    /// limit, so with a limit of 5 and five rotated files the oldest is deleted and the rename
    /// brings the count back to five.
    /// </summary>
    private void RotateFiles()
    {
        // Get existing rotated files
        var files = Directory.GetFiles(_logDirectory, _baseFileName + ".*")
            .Where(f => f.EndsWith(".log"))
            .OrderBy(f => f)
            .ToList();

        // Delete oldest if at max count
        while (files.Count >= _maxFileCount)
        {
            File.Delete(files[0]);
            files.RemoveAt(0);
        }

        // Rename current file
        var oldPath = Path.Combine(_logDirectory, _baseFileName);
        if (File.Exists(oldPath))
        {
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var newName = _baseFileName + "." + timestamp + ".log";
            var newPath = Path.Combine(_logDirectory, newName);
            // A second rotation within the same second gets a numbered suffix such as _1, and up
            // to ten suffixes are tried.
            var counter = 0;
            while (File.Exists(newPath) && counter < 10)
            {
                newName = $"{_baseFileName}.{timestamp}_{++counter}.log";
                newPath = Path.Combine(_logDirectory, newName);
            }
            File.Move(oldPath, newPath);
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _currentWriter?.Dispose();
            _currentWriter = null;
        }
    }
}
