// Stand-in for the maker's GalraNo.Core.Logging library, which no registry serves. Written from
// the callers in src/: a text file writer and a static logger with level switches.
using System;
using System.IO;

namespace GalraNo.Core.Logging
{
    /// <summary>
    /// Appends log lines to one file, creating its folder. The title is written when it opens.
    /// </summary>
    public class TextLogWriter : IDisposable
    {
        private readonly object _lock = new object();
        private StreamWriter _writer;

        public TextLogWriter(string title, string fileName)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
            _writer = new StreamWriter(fileName, true) { AutoFlush = true };
            WriteLine(title);
        }

        internal void WriteLine(string line)
        {
            lock (_lock)
            {
                _writer?.WriteLine(line);
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _writer?.Dispose();
                _writer = null;
            }
        }
    }

    /// <summary>
    /// Which levels the logger writes. Info, Warning and Error are on until told otherwise.
    /// </summary>
    public class LevelSettings
    {
        internal bool Trace { get; private set; }

        public void EnableDefaultLevels()
        {
            Trace = false;
        }

        public void EnableAllLevels()
        {
            Trace = true;
        }
    }

    /// <summary>
    /// Writes timestamped lines to the started writer; with none started it writes nothing.
    /// </summary>
    public static class Logger
    {
        private static TextLogWriter _writer;

        public static LevelSettings LevelSettings { get; } = new LevelSettings();

        public static void StartLogging(TextLogWriter writer)
        {
            _writer = writer;
        }

        public static void StopLogging()
        {
            _writer = null;
        }

        public static void Info(string message) => Write("INFO", message);

        public static void Warning(string message) => Write("WARNING", message);

        public static void Error(string message) => Write("ERROR", message);

        public static void Trace(string message)
        {
            if (LevelSettings.Trace)
            {
                Write("TRACE", message);
            }
        }

        private static void Write(string level, string message)
        {
            _writer?.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
        }
    }
}
