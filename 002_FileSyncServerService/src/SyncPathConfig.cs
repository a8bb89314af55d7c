/*
 * Converts between server paths under the configured sync root and the root-relative paths sent
 * over the wire. Outgoing paths lose the root prefix. Incoming paths lose any drive prefix and
 * leading separators and are then joined to the root. An incoming path that resolves outside the
 * root is returned as null.
 */
using System;
using System.IO;

namespace FileSyncServer.Service
{
    /// <summary>
    /// 同步目录配置
    /// </summary>
    public static class SyncPathConfig
    {
        /// <summary>
        /// 同步根目录
        /// </summary>
        public static string RootPath { get { return ServiceConfig.Instance.ServicePath; } }

        /// <summary>
        /// 移除原目录地址
        /// </summary>
        public static string RemoveRootPath(string fullName)
        {
            // The prefix is cut by length alone. A null name, or one no longer than the root,
            // becomes a single backslash.
            if (!string.IsNullOrEmpty(fullName) && fullName.Length > RootPath.Length)
            {
                string path = fullName.Substring(RootPath.Length);
                if (!path.StartsWith("/") && !path.StartsWith("\\"))
                    path = "\\" + path;

                return path;
            }
            return "\\";
        }

        /// <summary>
        /// 合并远程目录到服务器路径
        /// </summary>
        /// <param name="fullName"></param>
        /// <returns></returns>
        public static string CombineRootPath(string fullName)
        {
            if (!string.IsNullOrEmpty(fullName))
            {
                // Everything up to the first colon is dropped, so C:\docs\a.txt becomes
                // \docs\a.txt, and then docs\a.txt after trimming.
                int i = fullName.IndexOf(':');
                if (i != -1)
                {
                    fullName = fullName.Substring(i + 1);
                }

                fullName = fullName.TrimStart('/', '\\');
                string path = Path.Combine(RootPath, fullName);
                // Example: ..\x resolves above the root, so null is returned.
                return IsUnderRootPath(path) ? path : null;
            }

            return RootPath;
        }

        private static bool IsUnderRootPath(string path)
        {
            try
            {
                // Both paths are normalized and given a trailing separator, so a root of D:\Sync
                // does not accept D:\Sync2\f. An empty root means the current directory, and the
                // comparison ignores case.
                string root = Path.GetFullPath(string.IsNullOrEmpty(RootPath) ? "." : RootPath)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(path)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Paths that GetFullPath rejects count as outside the root.
                return false;
            }
        }
    }
}
