/*
 * Keeps the set of announcement version numbers the user has read. The set is loaded once, at
 * construction, from a JSON file under the user's application data folder. Each time a new version
 * is marked, the whole file is rewritten. Errors while reading or writing the file are swallowed,
 * so a missing or unreadable file just leaves the set empty and a failed save keeps the change in
 * memory only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace V_Shift
{
    public class AnnounceReadManager
    {
        private static readonly string ReadFilePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "V-Shift", "announce_read.json");
        private HashSet<int> _readVersions = new HashSet<int>();

        public AnnounceReadManager()
        {
            Load();
        }

        public void MarkAsRead(int version)
        {
            // HashSet.Add returns false for a duplicate, so marking an already read version again
            // skips the disk write.
            if (_readVersions.Add(version)) Save();
        }

        public bool IsRead(int version) => _readVersions.Contains(version);

        public IEnumerable<int> GetReadVersions() => _readVersions;

        private void Load()
        {
            try
            {
                if (File.Exists(ReadFilePath))
                {
                    var json = File.ReadAllText(ReadFilePath);
                    var data = JsonConvert.DeserializeObject<AnnounceReadData>(json);
                    if (data?.ReadVersions != null)
                        _readVersions = new HashSet<int>(data.ReadVersions);
                }
            }
            catch { }
        }

        private void Save()
        {
            try
            {
                var data = new AnnounceReadData { ReadVersions = new List<int>(_readVersions) };
                var json = JsonConvert.SerializeObject(data, Formatting.Indented);
                File.WriteAllText(ReadFilePath, json);
            }
            catch { }
        }

        private class AnnounceReadData
        {
            public List<int> ReadVersions { get; set; }
        }
    }
} 
