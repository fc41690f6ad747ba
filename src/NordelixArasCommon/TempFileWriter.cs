using System;
using System.IO;

namespace NordelixArasCommon
{
    /// <summary>
    /// Log writer for one text file. A null or empty file means no logging: nothing is opened and
    /// DebugIsOn is false. Lines from several threads are written whole, one at a time; callers
    /// flush the writer themselves.
    /// </summary>
    public class TempFileWriter : IDisposable
    {
        private readonly string _File;
        private StreamWriter _Writer;
        private readonly object _Lock = new object();

        public TempFileWriter(string path, string filename, FileMode mode, bool rotate)
            : this(string.IsNullOrEmpty(path) || string.IsNullOrEmpty(filename) ? null : Path.Combine(path, filename), mode, rotate, false)
        {
        }

        /// <summary>
        /// With rotate, an existing file is moved aside to "file.old" first. The file is opened
        /// here, so a folder that does not exist throws at once.
        /// </summary>
        public TempFileWriter(string file, FileMode mode, bool rotate, bool autoFlush)
        {
            _File = file;
            if (string.IsNullOrEmpty(file))
            {
                return;
            }
            if (rotate && File.Exists(file))
            {
                File.Move(file, file + ".old", true);
            }
            _Writer = new StreamWriter(new FileStream(file, mode, FileAccess.Write, FileShare.ReadWrite));
            _Writer.AutoFlush = autoFlush;
        }

        public bool DebugIsOn
        {
            get { return IsStreamValid(); }
        }

        public string GetFile()
        {
            return _File;
        }

        public bool IsStreamValid()
        {
            return _Writer != null;
        }

        public void WriteLine(string text, bool showTime)
        {
            lock (_Lock)
            {
                if (_Writer == null)
                {
                    return;
                }
                _Writer.WriteLine(showTime ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + text : text);
            }
        }

        public void WriteLine(string format, params object[] args)
        {
            WriteLine(string.Format(format, args), false);
        }

        public void Flush()
        {
            lock (_Lock)
            {
                _Writer?.Flush();
            }
        }

        public void Dispose()
        {
            lock (_Lock)
            {
                _Writer?.Dispose();
                _Writer = null;
            }
        }
    }
}
