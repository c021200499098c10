/*
 * Appends formatted lines to one log file. The file is opened on the first write, in append mode,
 * and shared for read, write and delete. Each line is flushed as soon as it is written. One lock
 * guards the stream, the full flag and the once-keys, so writes from several threads never
 * interleave. The static Rotate works on the file before any writer opens it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// Appends lines to obladex.log. The patcher rotates the old file away before
// the game starts.
namespace ZensaTo.Shared
{
    internal sealed class RsLogWriter : IDisposable
    {
        // Stop enlarging the file (never worth filling a disk over a mod that
        // logs every frame).
        public const long SizeCap = 5 * 1024 * 1024;
        static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        readonly string _path;
        FileStream _stream;
        bool _capped;
        readonly object _gate = new object();
        /// <summary>
        /// Keys already used by WriteOnce; a null key counts as the empty string.
        /// </summary>
        readonly HashSet<string> _onceKeys = new HashSet<string>(StringComparer.Ordinal);

        public RsLogWriter(string path) { _path = path; }
        public string Path { get { return _path; } }

        // Move last session's log aside; if that fails, fall back to truncating it.
        public static void Rotate(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                string previous = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(path), "obladex.prev.log");
                // File.Move fails when the target exists, so the older copy is deleted first.
                if (File.Exists(previous)) File.Delete(previous);
                File.Move(path, previous);
            }
            catch (Exception)
            {
                try
                {
                    // Opening with Truncate empties the file in place; any failure here is
                    // ignored, and new lines are then appended to the old ones.
                    using (new FileStream(path, FileMode.Truncate, FileAccess.Write,
                        FileShare.ReadWrite | FileShare.Delete)) { }
                }
                catch (Exception) { }
            }
        }

        public void Write(string tag, string text)
        {
            WriteAt(DateTime.Now, tag, text);
        }

        public bool WriteOnce(string key, string tag, string text)
        {
            // The key is taken before writing, so a repeat returns false even when the first line
            // was dropped because the file was full.
            lock (_gate) { if (!_onceKeys.Add(key ?? string.Empty)) return false; }
            Write(tag, text);
            return true;
        }

        public void WriteAt(DateTime time, string tag, string text)
        {
            string line = RsLine.Format(time, tag, text) + "\r\n";
            lock (_gate)
            {
                // Once the cap is hit, every later write is dropped until the process ends.
                if (_capped) return;
                try
                {
                    if (_stream == null)
                    {
                        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path));
                        _stream = new FileStream(_path, FileMode.Append, FileAccess.Write,
                            FileShare.ReadWrite | FileShare.Delete);
                    }
                    // Checked before writing, so the file can end slightly past SizeCap. The line
                    // that meets the cap is replaced by the notice.
                    if (_stream.Length >= SizeCap)
                    {
                        _capped = true;
                        line = RsLine.Format(time, RsTags.Info,
                            "obladex.log is full (5 MB); later lines are only in the BepInEx log") + "\r\n";
                    }
                    byte[] bytes = Utf8NoBom.GetBytes(line);
                    _stream.Write(bytes, 0, bytes.Length);
                    // Flushing each line hands it to the file at once rather than leaving it
                    // buffered in the stream.
                    _stream.Flush();
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// After Dispose, a later Write opens the file again, because the stream is reset to null.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_stream == null) return;
                try { _stream.Dispose(); } catch (Exception) { }
                _stream = null;
            }
        }
    }
}
