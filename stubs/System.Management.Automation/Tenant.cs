// Stand-in for the Exchange Online remote shell: one tenant held in memory for the life of the
// process, running the seven migration cmdlets. Its migration endpoints come from the JSON file
// named by MIGRATOR_EXO_ENDPOINTS (see endpoints.json).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace System.Management.Automation
{
    internal static class Tenant
    {
        private class Batch
        {
            public Guid Id;
            public string Name;
            public string Status;
            public DateTime Created;
        }

        private class User
        {
            public string Email;
            public string Status;
            public Batch Batch;
        }

        private static readonly List<Batch> batches = new List<Batch>();
        private static readonly List<User> users = new List<User>();

        public static Collection<PSObject> Run(string command, Dictionary<string, object> parameters, PSDataCollection<ErrorRecord> errors)
        {
            lock (batches)
            {
                switch (command)
                {
                    case "Get-MigrationEndpoint":
                        return Result(Endpoints()
                            .Where(e => (string)e["EndpointType"] == (string)parameters["Type"])
                            .Select(e => new PSObject("Identity", (string)e["Identity"])));
                    case "New-MigrationBatch":
                        return NewBatch(parameters, errors);
                    case "Get-MigrationBatch":
                        // Any parameters, -Identity included, are ignored and every batch is
                        // returned; the real Get-MigrationBatch can filter to one batch.
                        return Result(batches.Select(BatchObject));
                    case "Complete-MigrationBatch":
                        var completed = FindBatch(parameters["Identity"]);
                        // The batch and its users turn Completed at once; in Exchange Online,
                        // completion runs in the background and the batch shows Completing first.
                        completed.Status = "Completed";
                        users.Where(u => u.Batch == completed).ToList().ForEach(u => u.Status = "Completed");
                        return Result();
                    case "Remove-MigrationBatch":
                        var removed = FindBatch(parameters["Identity"]);
                        batches.Remove(removed);
                        users.RemoveAll(u => u.Batch == removed);
                        return Result();
                    case "Get-MigrationUser":
                        // ErrorSummary is always null here, so no user ever reports a failure.
                        return Result(users.Select(u => new PSObject(
                            "Identity", u.Email, "Status", u.Status, "ErrorSummary", null, "BatchId", u.Batch.Name)));
                    case "Remove-MigrationUser":
                        var email = (string)parameters["Identity"];
                        if (users.RemoveAll(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)) == 0)
                            throw NotFound(email);
                        return Result();
                    default:
                        throw new RuntimeException($"The term '{command}' is not recognized as the name of a cmdlet.");
                }
            }
        }

        /// <summary>
        /// The CSV's first line is its header (EmailAddress); each further line is one user. The
        /// stand-in has no mailboxes to copy, so an auto-started batch is synced at once. A batch
        /// that can't be made is reported as an error record, as the remote shell does.
        /// </summary>
        private static Collection<PSObject> NewBatch(Dictionary<string, object> parameters, PSDataCollection<ErrorRecord> errors)
        {
            var name = (string)parameters["Name"];
            if (batches.Any(b => b.Name == name))
                return Error(errors, new RuntimeException($"The migration batch '{name}' already exists."));
            var endpoint = (string)parameters["SourceEndpoint"];
            if (!Endpoints().Any(e => (string)e["Identity"] == endpoint))
                return Error(errors, NotFound(endpoint));

            var batch = new Batch
            {
                Id = Guid.NewGuid(),
                Name = name,
                Status = parameters.ContainsKey("AutoStart") ? "Synced" : "Created",
                Created = DateTime.UtcNow,
            };
            batches.Add(batch);
            // Each line after the first is taken whole as an address, so the header and any extra
            // columns go unchecked; the real cmdlet parses the CSV columns and rejects a file
            // without EmailAddress.
            var lines = Encoding.UTF8.GetString((byte[])parameters["CSVData"]).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            users.AddRange(lines.Skip(1).Select(line => new User { Email = line.Trim(), Status = batch.Status, Batch = batch }));
            return Result(new[] { BatchObject(batch) });
        }

        private static PSObject BatchObject(Batch batch)
        {
            var batchUsers = users.Where(u => u.Batch == batch).ToList();
            // Message is always empty and FailedCount always 0 in this stub, since no user can
            // fail.
            return new PSObject(
                "Identity", new PSObject("Id", batch.Id, "Name", batch.Name),
                "CreationDateTimeUTC", batch.Created,
                "Status", batch.Status,
                "Message", string.Empty,
                "TotalCount", batchUsers.Count,
                "SyncedCount", batchUsers.Count(u => u.Status == "Synced"),
                "FinalizedCount", batchUsers.Count(u => u.Status == "Completed"),
                "FailedCount", 0);
        }

        /// <summary>
        /// A batch is found by its id or its name.
        /// </summary>
        private static Batch FindBatch(object identity)
        {
            return batches.FirstOrDefault(b => b.Id.ToString() == (string)identity || b.Name == (string)identity)
                ?? throw NotFound(identity);
        }

        private static RuntimeException NotFound(object identity)
        {
            return new RuntimeException($"The operation couldn't be performed because object '{identity}' couldn't be found.");
        }

        private static Collection<PSObject> Error(PSDataCollection<ErrorRecord> errors, Exception exception)
        {
            errors.Add(new ErrorRecord(exception));
            return Result();
        }

        private static JArray Endpoints()
        {
            var path = Environment.GetEnvironmentVariable("MIGRATOR_EXO_ENDPOINTS");
            return string.IsNullOrEmpty(path) ? new JArray() : JArray.Parse(File.ReadAllText(path));
        }

        private static Collection<PSObject> Result(IEnumerable<PSObject> objects = null)
        {
            return new Collection<PSObject>((objects ?? Enumerable.Empty<PSObject>()).ToList());
        }
    }
}
