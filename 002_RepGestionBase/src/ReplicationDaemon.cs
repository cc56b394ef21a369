using System;

namespace RepGestionBase
{
    /// <summary>
    /// The replication service of this host: whether it is the TLR, its environment, and the
    /// database it works on (PG_CONNECTION, else the local server).
    /// </summary>
    public class ReplicationDaemon
    {
        public bool IsTLR;
        public RepEnv Env = new RepEnv();
        public string ConnectionString = Environment.GetEnvironmentVariable("PG_CONNECTION")
            ?? "Host=127.0.0.1;Username=postgres;Password=postgres;Database=backend";
    }
}
