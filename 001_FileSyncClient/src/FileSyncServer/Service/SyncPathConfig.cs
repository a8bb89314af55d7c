/*
 * Maps between client-visible paths and locations under the server's configured root folder.
 */
using System;
using System.IO;

namespace FileSyncServer.Service
{
    /// <summary>
    /// 服务器路径配置
    /// </summary>
    public static class SyncPathConfig
    {
        /// <summary>
        /// 服务器根路径
        /// </summary>
        public static string RootPath { get { return ServiceConfig.Instance.ServicePath; } }
        /// <summary>
        /// 移除根目录
        /// </summary>
        public static string RemoveRootPath(string fullName)
        {
            // Strips by length only, without checking that fullName starts with RootPath: with
            // root D:\sync, D:\sync\a.txt becomes \a.txt, and any name no longer than the root
            // becomes \.
            if (!string.IsNullOrEmpty(fullName) && fullName.Length > RootPath.Length)
            {
                string buffer = fullName.Substring(RootPath.Length);
                if (!buffer.StartsWith("/") && !buffer.StartsWith("\\")) buffer = "\\" + buffer;
                return buffer;
            }
            else return "\\";
        }
        /// <summary>
        /// 合并跟文件路径
        /// </summary>
        public static string CombineRootPath(string fullName)
        {
            if (!string.IsNullOrEmpty(fullName))
            {
                int index;
                // Everything up to the first colon is dropped and leading separators trimmed, so
                // C:\x\y.txt becomes x\y.txt; a rooted name would make Path.Combine return it
                // unchanged instead of placing it under RootPath.
                if ((index = fullName.IndexOf(':'))!=-1)
                {
                    fullName = fullName.Substring(index + 1);
                }
                fullName = fullName.TrimStart('/', '\\');
                return Path.Combine(RootPath, fullName);
            }
            else return RootPath;
        }
    }
}
