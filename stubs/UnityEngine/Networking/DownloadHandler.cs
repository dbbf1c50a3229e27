// Stand-in for the Unity engine's API (UnityEngine.Networking download and upload handlers): DownloadHandler keeps the body
// in memory (as the engine's buffer handler does for UnityWebRequest.Get); DownloadHandlerFile streams it to a file.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Begin, Receive and Complete run in that order: the base buffers the body in memory for data
    /// and UTF-8 text; DownloadHandlerFile writes it to a file, closed on completion and deleted on
    /// failure when removeFileOnAbort is set.
    /// </summary>
    public class DownloadHandler : IDisposable
    {
        MemoryStream m_Buffer;

        internal DownloadHandler() { }

        public virtual byte[] data { get { return m_Buffer == null ? null : m_Buffer.ToArray(); } }

        public virtual string text
        {
            get
            {
                byte[] bytes = data;
                return bytes == null ? null : Encoding.UTF8.GetString(bytes);
            }
        }

        internal virtual void Begin() { m_Buffer = new MemoryStream(); }
        internal virtual void Receive(byte[] buffer, int count) { m_Buffer.Write(buffer, 0, count); }
        internal virtual void Complete(bool success) { }

        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string m_Path;
        FileStream m_File;

        public DownloadHandlerFile(string path) { m_Path = path; }

        // Delete the file when the transfer fails or is aborted.
        public bool removeFileOnAbort { get; set; }

        public override byte[] data { get { return null; } }
        public override string text { get { return null; } }

        internal override void Begin()
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(m_Path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            m_File = new FileStream(m_Path, FileMode.Create, FileAccess.Write, FileShare.Read);
        }

        internal override void Receive(byte[] buffer, int count) { m_File.Write(buffer, 0, count); }

        internal override void Complete(bool success)
        {
            if (m_File != null) { m_File.Dispose(); m_File = null; }
            if (!success && removeFileOnAbort && File.Exists(m_Path)) File.Delete(m_Path);
        }

        public override void Dispose()
        {
            if (m_File != null) { m_File.Dispose(); m_File = null; }
        }
    }

    public class UploadHandler
    {
    }
}
