/*
 * Appends timestamped, tagged lines to one log file. All writes are serialized by a lock on _gate.
 * The stream opens lazily in append mode on the first write, creating the directory if needed.
 * Rotate is static and runs before the first line, moving an existing log to obladex.prev.log in
 * the same directory. Once the file reaches the cap, a single closing notice is written and
 * _capped silences every later write. WriteOnce drops repeated keys. Dispose closes the stream,
 * and a write after it opens the file again.
 */
using System.IO;

namespace ZensaTo.Shared
{
    // Obladex.log: timestamped, tagged lines appended to one file, which
    // stops growing at 5 MB; at that point one closing line is written and
    // nothing after it.
    internal sealed class RsLogWriter : System.IDisposable
    {
        // 5 MB.
        public const long SizeCap = 5 * 1024 * 1024;
        /// <summary>
        /// The path given to the constructor.
        /// </summary>
        public string Path { get { return _path; } }

        public RsLogWriter(string path) { _path = path; }

        // Last run's log out of the way, before the first line of this one.
        public static void Rotate(string path)
        {
            try
            {
                // No earlier log means nothing to rotate.
                if (!File.Exists(path))
                    return;
                string prev = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(path), "obladex.prev.log");
                // File.Move fails when the destination exists, so the older previous log is
                // removed first.
                if (File.Exists(prev))
                    File.Delete(prev);
                File.Move(path, prev);
            }
            catch (System.Exception)
            {
                // Cannot rotate: truncate instead, the lines below must go somewhere.
                try { using (new FileStream(path, FileMode.Truncate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { } }
                catch (System.Exception) { }
            }
        }

        public void Write(string tag, string text)
        {
            WriteAt(System.DateTime.Now, tag, text);
        }

        // Writes a line only the first time its key is seen in this run.
        public bool WriteOnce(string key, string tag, string text)
        {
            lock (_gate)
            {
                // A null key counts as the empty string, and comparison is ordinal, so case
                // matters. The key is recorded even if the write is then skipped by the cap or an
                // error.
                if (!_onceKeys.Add(key ?? ""))
                    return false;
            }
            // Called outside the lock; WriteAt takes the lock itself.
            Write(tag, text);
            return true;
        }

        // Stamps the line with the given time, not the time it is written.
        public void WriteAt(System.DateTime time, string tag, string text)
        {
            // Formatted before the lock so the locked section stays short.
            string line = RsLine.Format(time, tag, text) + "\r\n";
            lock (_gate)
            {
                if (_capped)
                    return;
                try
                {
                    if (_stream == null)
                    {
                        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path));
                        _stream = new FileStream(
                            _path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                    }
                    // The size is checked before writing, so the file can pass the cap. At
                    // 5,242,879 bytes, one byte under, a full line is still appended; the next
                    // call writes the notice instead.
                    if (_stream.Length >= SizeCap)
                    {
                        _capped = true;
                        line = RsLine.Format(time, "INFO",
                                   "obladex.log is full (5 MB); later lines are only in the BepInEx log")
                               + "\r\n";
                    }
                    byte[] data = Utf8NoBom.GetBytes(line);
                    _stream.Write(data, 0, data.Length);
                    // Flushed after every line, so the file holds each line as soon as it is
                    // written.
                    _stream.Flush();
                }
                catch (System.Exception)
                {
                    // A busy or unwritable log is skipped.
                }
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_stream != null)
                {
                    try { _stream.Dispose(); }
                    catch (System.Exception) { }
                    // Clearing the stream lets a later write reopen the file in append mode.
                    _stream = null;
                }
            }
        }

        private readonly string _path;
        private FileStream _stream;
        /// <summary>
        /// Never reset, not even by Dispose, so a capped writer stays silent.
        /// </summary>
        private bool _capped;
        private readonly object _gate = new object();
        private readonly System.Collections.Generic.HashSet<string> _onceKeys =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// The encoder is built without a byte-order mark.
        /// </summary>
        private static readonly System.Text.Encoding Utf8NoBom =
            new System.Text.UTF8Encoding(false);
    }
}
