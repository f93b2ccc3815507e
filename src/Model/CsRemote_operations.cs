using System;
using Database;

namespace Model
{
    /// <summary>
    /// One row of table remote_operations: an operation waiting to be sent to the server.
    /// </summary>
    public class CsRemote_operations
    {
        public int Id { get; set; }
        public string Url { get; set; }
        public string Post { get; set; }
        public string Result_text { get; set; }
        public int Retries { get; set; }
        public bool Done { get; set; }
        public DateTime Updated_at { get; set; }

        public void Save()
        {
            TPVRepo.Record<CsRemote_operations>.Save(this);
        }
    }
}
