/*
 * Keeps the app settings in a JSON file beside the executable. TryLoad reads the file and Update
 * changes it, and both run under one private lock. Update reads, changes and writes while holding
 * that lock, so two callers that change different fields each keep the other's change. A missing
 * or unparsable file makes Update start from a fresh AppSettings.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace ralneVel.Client.Core
{
    /// <summary>
    /// 程序目录旁边的 settings.json。更新器升级时保留 *.json，所以设置跨版本还在。
    /// </summary>
    public static class AppSettingsStore
    {
        /// <summary>
        /// Guards both the plain read and the whole read-modify-write. C# locks are reentrant, so
        /// Update can call TryLoad while it already holds this lock.
        /// </summary>
        private static readonly object FileLock = new object();

        public static string FilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json"); }
        }

        /// <summary>读设置。文件不存在或读不出来返回 false；exists 说文件在不在。</summary>
        public static bool TryLoad(out AppSettings settings, out bool exists)
        {
            settings = null;
            lock (FileLock)
            {
                exists = File.Exists(FilePath);
                if (!exists) return false;
                try
                {
                    settings = JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(FilePath, Encoding.UTF8));
                }
                catch (Exception)
                {
                    settings = null;
                }
                return settings != null;
            }
        }

        /// <summary>读出、改、写回，整个过程在锁里。读不出来就从默认值开始。</summary>
        public static void Update(Action<AppSettings> change)
        {
            lock (FileLock)
            {
                AppSettings settings;
                bool exists;
                if (!TryLoad(out settings, out exists)) settings = new AppSettings();
                change(settings);
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(settings, Formatting.Indented), Encoding.UTF8);
            }
        }
    }
}
