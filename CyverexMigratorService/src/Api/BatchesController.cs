/*
 * Lists, creates, updates and runs migration batches through the shared ServiceApp.SyncEngine.
 * GetAll picks a query from the filter, orders the batches by an effective date and flattens them
 * into MigrationBatchModel. The two Post overloads read the same model from the body and pick an
 * engine call from batchAction, batch id, name and email list. A request that matches no branch
 * returns without error and changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Web.Http;

using Cyverex.Migrator.ExchangeHybrid;

namespace Cyverex.Migrator.Service.Api {
    public class BatchesController : ApiController {
        public BatchesController() {
        }

        [HttpGet]
        public List<MigrationBatchModel> GetAll(string filter = null) {
            List<MigrationBatchModel> result = new List<MigrationBatchModel>();

            IEnumerable<ExchangeHybridMigrationBatch> queryResult = Enumerable.Empty<ExchangeHybridMigrationBatch>();
            // Only "pending", null or empty are recognised. Any other filter leaves the empty
            // sequence, so the response is an empty list.
            if (filter == "pending") {
                queryResult = ServiceApp.SyncEngine.QueryPendingMigrationBatches();
            }
            else if (String.IsNullOrEmpty(filter)) {
                queryResult = ServiceApp.SyncEngine.QueryMigrationBatches();
            }

            // Read once, so every Created batch without a planned start sorts and displays with
            // the same instant.
            var defaultEffectiveDate = DateTime.UtcNow;
            // Batches still in Created status sort by when they are planned to start, and all
            // others by when they were created. For example, a Created batch with no planned start
            // sorts as now, after a running batch created yesterday.
            foreach (var batch in queryResult.OrderBy(batch => {
                if (batch.Status == "Created") {
                    return batch.PlannedStartTime ?? defaultEffectiveDate;
                }
                else {
                    return batch.Created;
                }
            })) {
                // DisplayDate repeats the sort key as a local short date string, so the list shows
                // the date it is ordered by.
                var item = new MigrationBatchModel {
                    Name = batch.Name,
                    Guid = batch.Id,
                    Status = batch.Status,
                    Message = batch.Message,
                    TotalCount = batch.TotalCount,
                    SyncedCount = batch.SyncedCount,
                    FinalizedCount = batch.FinalizedCount,
                    FailedCount = batch.FailedCount,
                    DisplayDate = batch.Status == "Created" ? (batch.PlannedStartTime ?? defaultEffectiveDate).ToLocalTime().ToShortDateString() : batch.Created.ToLocalTime().ToShortDateString(),
                    PlannedStartTime = batch.PlannedStartTime
                };
                result.Add(item);
            }

            return result;
        }

        public void Post(Guid id, [FromBody]MigrationBatchModel batch) {
            // An update with no email addresses is ignored. The id comes from the route, and any
            // batchId or batchAction in the body is not read.
            if (batch.EmailAddresses != null && batch.EmailAddresses.Length > 0) {
                ServiceApp.SyncEngine.UpdateMigrationBatch(id, batch.EmailAddresses, batch.StartNow, batch.PlannedStartTime);
            }
        }

        public void Post([FromBody]MigrationBatchModel batch) {
            // Actions are matched case-sensitively. Complete, delete and start do nothing when
            // batchId is missing, and in that case they do not fall through to creating a batch.
            if (batch.BatchAction == "complete") {
                if (batch.Guid.HasValue) {
                    ServiceApp.SyncEngine.CompleteMigrationBatch(batch.Guid.Value);
                }
            }
            else if (batch.BatchAction == "delete") {
                if (batch.Guid.HasValue) {
                    ServiceApp.SyncEngine.DeleteMigrationBatch(batch.Guid.Value);
                }
            }
            else if (batch.BatchAction == "start") {
                if (batch.Guid.HasValue) {
                    ServiceApp.SyncEngine.StartMigrationBatch(batch.Guid.Value);
                }
            }
            else if (batch.Name != null && batch.EmailAddresses != null && batch.EmailAddresses.Length > 0) {
                // Starting now ignores plannedStart. Otherwise the planned time, which may be
                // null, is passed to the pending batch.
                if (batch.StartNow) {
                    ServiceApp.SyncEngine.CreateAndStartMigrationBatch(batch.Name, batch.EmailAddresses);
                }
                else {
                    ServiceApp.SyncEngine.NewPendingMigrationBatch(batch.Name, batch.EmailAddresses, batch.PlannedStartTime);
                }
            }
        }
    }

    public class MigrationBatchModel {
        [Newtonsoft.Json.JsonProperty(PropertyName = "batchName")]
        public string Name { get; set; }

        /// <summary>
        /// Populate gives a missing startNow the bool default of false, so leaving it out creates a
        /// pending batch.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "startNow", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Populate)]
        public bool StartNow { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "batchId")]
        public Guid? Guid { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "batchStatus")]
        public string Status { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "batchMessage")]
        public string Message { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "totalCount")]
        public int TotalCount { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "syncedCount")]
        public int SyncedCount { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "finalizedCount")]
        public int FinalizedCount { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "failedCount")]
        public int FailedCount { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "emailAddresses")]
        public string[] EmailAddresses { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "batchAction")]
        public string BatchAction { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "displayDate")]
        public string DisplayDate { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "plannedStart")]
        public DateTime? PlannedStartTime { get; set; }
    }
}
