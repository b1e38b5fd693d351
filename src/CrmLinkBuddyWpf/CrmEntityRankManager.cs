/*
 * Keeps a per-organization tally of how often records of each entity were found. The tally is
 * loaded from a comma-separated file beside the program when the object is built, changed only in
 * memory by IncreaseEntityRank, and saved only when WriteEntityRankToFile is called.
 * GetEntityNamesByMostOftenFound checks names against the metadata retriever, so that retriever
 * must already hold its metadata.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CrmLinkBuddyWpf {
    /// <summary>
    /// Counts how often records of each entity were found, kept per organization in a file
    /// in the program's folder.
    /// </summary>
    public class CrmEntityRankManager {
        private readonly CrmMetadataRetriever _metadataRetriever;
        private readonly string _rankFilePath;
        private readonly Dictionary<string, int> _entityRanks = new Dictionary<string, int>();

        public CrmEntityRankManager(string orgUniqueName, CrmMetadataRetriever metadataRetriever) {
            _metadataRetriever = metadataRetriever;
            // Each organization unique name gets its own file, for example contoso.entityrank.txt.
            _rankFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, orgUniqueName + ".entityrank.txt");
            if (File.Exists(_rankFilePath)) {
                foreach (string line in File.ReadAllLines(_rankFilePath)) {
                    string[] fields = line.Split(',');
                    // A line such as account,3 sets account to 3. A name that appears again
                    // overwrites its earlier count.
                    _entityRanks[fields[0]] = int.Parse(fields[1]);
                }
            }
        }

        public List<string> GetEntityNamesByMostOftenFound() {
            // Names the current metadata lacks stay stored but are never returned, for example an
            // entity that no longer exists.
            return _entityRanks.Where(r => _metadataRetriever.HasEntity(r.Key))
                .OrderByDescending(r => r.Value).Select(r => r.Key).ToList();
        }

        public void IncreaseEntityRank(string entityLogicalName) {
            int rank;
            // For a name not yet seen, TryGetValue leaves rank at 0, so the first call stores 1.
            _entityRanks.TryGetValue(entityLogicalName, out rank);
            _entityRanks[entityLogicalName] = rank + 1;
        }

        public void WriteEntityRankToFile() {
            // Rewrites the whole file, including names the metadata no longer has.
            File.WriteAllLines(_rankFilePath, _entityRanks.Select(r => r.Key + "," + r.Value));
        }
    }
}
