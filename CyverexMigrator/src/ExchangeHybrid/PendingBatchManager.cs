/*
 * Keeps pending migration batches in memory and mirrors them to batches.json in the config folder.
 * The constructor creates the folder if it is missing and loads the file. Each mutating method
 * changes the list while holding a lock on that same list, then rewrites the whole file.
 * GetNextQueuedBatch chooses which due batch runs next. It prefers batches that never recorded an
 * error, using the error times that SetBatchStatus stamps.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;

namespace Cyverex.Migrator.ExchangeHybrid
{
    /// <summary>
    /// The JsonProperty names are the keys in batches.json. Renaming one changes the stored format,
    /// and older files would load without that value.
    /// </summary>
    public class PendingBatchConfiguration
    {
        public PendingBatchConfiguration()
        {
        }

        [JsonProperty("batchName")]
        public string BatchName { get; set; }

        [JsonProperty("batchID")]
        public Guid BatchId { get; set; }

        [JsonProperty("emails")]
        public string[] EmailAddresses { get; set; }

        [JsonProperty("created")]
        public DateTime CreationTime { get; set; }

        [JsonProperty("plannedStart")]
        public DateTime? PlannedStartTime { get; set; }

        [JsonProperty("lastErrorTime")]
        public DateTime? LastErrorTime { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }



    public class PendingBatchManager
    {
        private string batchesFilePath;
        /// <summary>
        /// This list is also the lock object for every public method, and StorePendingBatches
        /// expects its caller to already hold that lock.
        /// </summary>
        private List<PendingBatchConfiguration> pendingBatches = new List<PendingBatchConfiguration>();

        /// <summary>
        /// The folder of the service's files: this manager's batches.json and the settings.
        /// </summary>
        internal static readonly string ConfigFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify), @"Cyverex Software\Migrator\Config");

        public PendingBatchManager()
        {
            if (!Directory.Exists(ConfigFolder))
            {
                Directory.CreateDirectory(ConfigFolder);
            }

            this.batchesFilePath = Path.Combine(ConfigFolder, "batches.json");
            // Loading here means a missing or unreadable file leaves the manager with no batches
            // instead of failing construction.
            LoadPendingBatches();
        }

        public PendingBatchConfiguration[] GetAllPendingBatches()
        {
            lock (pendingBatches)
            {
                // The array is new, but its elements are the stored entries themselves.
                return this.pendingBatches.ToArray();
            }
        }

        public void AddPendingBatch(string batchName, string[] emails, DateTime? plannedStartTime)
        {
            // The emails are cloned so that later changes to the caller's array do not alter the
            // batch. LastErrorTime stays unset, so this batch ranks ahead of errored ones once its
            // planned start passes.
            var batchConfig = new PendingBatchConfiguration
            {
                BatchName = batchName,
                BatchId = Guid.NewGuid(),
                PlannedStartTime = plannedStartTime,
                CreationTime = DateTime.UtcNow,
                EmailAddresses = (string[])emails.Clone(),
                Status = "Created",
                Message = String.Empty,
            };

            lock (pendingBatches)
            {
                this.pendingBatches.Add(batchConfig);
                StorePendingBatches();
            }
        }

        public void SetBatchStatus(Guid batchID, string status, string message)
        {
            lock (pendingBatches)
            {
                var pendingBatch = pendingBatches.Find(t => t.BatchId == batchID);
                if (pendingBatch != null)
                {
                    pendingBatch.Status = status;
                    pendingBatch.Message = message;
                    // Only a non-empty message stamps LastErrorTime. An empty message leaves any
                    // earlier stamp in place, so the batch stays in the errored tier of
                    // GetNextQueuedBatch.
                    if (!String.IsNullOrEmpty(message))
                    {
                        pendingBatch.LastErrorTime = DateTime.UtcNow;
                    }
                    StorePendingBatches();
                }
            }
        }

        public void ModifyPendingBatch(Guid batchID, string[] addEmails, string[] removeEmails, DateTime? plannedStartTime)
        {
            lock (pendingBatches)
            {
                var pendingBatch = pendingBatches.Find(t => t.BatchId == batchID);
                if (pendingBatch == null)
                {
                    throw new FileNotFoundException();
                }

                // Null lists count as empty, and duplicates collapse. Removal wins over addition:
                // existing [a, b], add [b, c], remove [a] gives [b, c]. Strings are compared with
                // default, case-sensitive equality. An unknown id throws FileNotFoundException
                // before anything changes.
                pendingBatch.EmailAddresses = pendingBatch.EmailAddresses
                    .Union(addEmails ?? Enumerable.Empty<String>())
                    .Except(removeEmails ?? Enumerable.Empty<String>())
                    .ToArray();

                // The planned start is always overwritten. A null value means GetNextQueuedBatch
                // will no longer pick this batch.
                pendingBatch.PlannedStartTime = plannedStartTime;

                StorePendingBatches();
            }
        }

        /// <summary>
        /// Replaces the batch's member list and planned start; an unknown id throws like the form
        /// above.
        /// </summary>
        public void ModifyPendingBatch(Guid batchID, string[] emailAddresses, DateTime? plannedStartTime)
        {
            lock (pendingBatches)
            {
                var pendingBatch = pendingBatches.Find(t => t.BatchId == batchID);
                if (pendingBatch == null)
                {
                    throw new FileNotFoundException();
                }

                // Clone keeps the stored list independent of the caller's array; a null list
                // throws before any field changes.
                pendingBatch.EmailAddresses = (string[])emailAddresses.Clone();
                pendingBatch.PlannedStartTime = plannedStartTime;

                StorePendingBatches();
            }
        }

        public PendingBatchConfiguration GetPendingBatch(Guid batchID)
        {
            lock (pendingBatches)
            {
                // Returns null when no batch has this id.
                return this.pendingBatches
                    .Find(t => t.BatchId == batchID);
            }
        }

        public void DeletePendingBatch(Guid batchID)
        {
            lock (pendingBatches)
            {
                // An unknown id removes nothing, but the file is still rewritten.
                this.pendingBatches.RemoveAll(t => t.BatchId == batchID);
                StorePendingBatches();
            }
        }

        private void StorePendingBatches()
        {
            // The whole list is written on each call.
            File.WriteAllText(this.batchesFilePath, JsonConvert.SerializeObject(this.pendingBatches));
        }

        public PendingBatchConfiguration GetNextQueuedBatch()
        {
            lock (pendingBatches)
            {
                var now = DateTime.UtcNow;
                // Only batches whose planned start is at or before now are eligible, earliest
                // first; batches with no planned start are never returned. For example, A is due
                // at 10:00 with an error and B is due at 10:02 with none: B wins.
                var pendingBatchesScheduled = this.pendingBatches
                    .Where(t => t.PlannedStartTime.HasValue && t.PlannedStartTime.Value <= now)
                    .OrderBy(t => t.PlannedStartTime.Value).ToArray();

                var unprocessedBatch = pendingBatchesScheduled
                    .Where(t => !t.LastErrorTime.HasValue)
                    .FirstOrDefault();

                if (unprocessedBatch != null)
                {
                    return unprocessedBatch;
                }
                else
                {
                    // Reached when every due batch has an error; the one with the oldest error
                    // time goes first. Returns null when nothing is due.
                    return pendingBatchesScheduled
                        .OrderBy(t => t.LastErrorTime.Value)
                        .FirstOrDefault();
                }
            }

        }

        private void LoadPendingBatches()
        {
            try
            {
                lock (pendingBatches)
                {
                    // The list is cleared first. A read or parse exception is caught and traced,
                    // leaving the list empty.
                    this.pendingBatches.Clear();
                    if (File.Exists(this.batchesFilePath))
                    {
                        this.pendingBatches.AddRange(
                            JsonConvert.DeserializeObject<PendingBatchConfiguration[]>(
                                File.ReadAllText(this.batchesFilePath)));
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("LoadPendingBatches failed: {0}", ex);
            }
        }
    }
}
