/*
 * Exposes the sync engine's migration users over Web API. GetAll copies each user's email, batch,
 * status and message into a MigrationBatchUserModel with lower-case JSON names, and Delete passes
 * the route id straight to the engine.
 */
using System.Collections.Generic;

using System.Web.Http;

namespace Cyverex.Migrator.Service.Api {
    public class BatchUsersController : ApiController {
        public List<MigrationBatchUserModel> GetAll() {
            var result = new List<MigrationBatchUserModel>();

            // Results keep the order in which QueryMigrationUsers yields them, and Identity is
            // filled from the user's Email.
            foreach (var hybridUser in ServiceApp.SyncEngine.QueryMigrationUsers()) {
                var item = new MigrationBatchUserModel {
                    Identity = hybridUser.Email,
                    Message = hybridUser.Message,
                    Status = hybridUser.Status,
                    Batch = hybridUser.Batch,
                };

                result.Add(item);
            }

            return result;
        }

        public void Delete(string id) {
            // The id is not checked here, so an unknown or null id is handled by
            // DeleteMigrationUser.
            ServiceApp.SyncEngine.DeleteMigrationUser(id);
        }
    }

    public class MigrationBatchUserModel {
        [Newtonsoft.Json.JsonProperty(PropertyName = "identity")]
        public string Identity { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "batch")]
        public string Batch { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "status")]
        public string Status { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "message")]
        public string Message { get; set; }
    }
}
