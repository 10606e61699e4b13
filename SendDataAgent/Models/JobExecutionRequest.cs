/*
 * Carries one job to run against a client database: its identifiers, the engine code in DbType,
 * the connection data, and the extraction query with its named parameters.
 */
using System.Collections.Generic;

namespace SendDataAgent.Models
{
    public class JobExecutionRequest
    {
        public int JobId { get; set; }
        public int JobExecution { get; set; }
        public int DbType { get; set; }
        public string DatabaseLocation { get; set; }
        public string InitialCatalog { get; set; }
        public int ServicePort { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string ExtractionCommnadText { get; set; }
        public Dictionary<string, object> Parameters { get; set; }
    }
}
