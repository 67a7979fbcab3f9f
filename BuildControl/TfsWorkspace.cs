using System;
using System.IO;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// A Team Foundation Server local workspace: its root holds a $tf or .tf folder, and making a
    /// file writable is the edit. No server is asked.
    /// </summary>
    public class TfsWorkspace
    {
        private string m_root;

        /// <summary>
        /// True when the path lies in a local workspace, searched upward from it; that workspace's
        /// root is remembered.
        /// </summary>
        public bool Init(string path)
        {
            m_root = null;
            for (var folder = Path.GetDirectoryName(Path.GetFullPath(path)); folder != null; folder = Path.GetDirectoryName(folder))
            {
                if (Directory.Exists(Path.Combine(folder, "$tf")) || Directory.Exists(Path.Combine(folder, ".tf")))
                {
                    m_root = folder;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Makes the file writable, which is the edit in a local workspace. True when the file lies
        /// in this workspace.
        /// </summary>
        public bool PendEdit(string path)
        {
            MakeWritable(path);
            return m_root != null && Path.GetFullPath(path).StartsWith(m_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        internal static void MakeWritable(string path)
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        }
    }
}
