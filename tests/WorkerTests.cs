/*
 * Runs Logic_Remote_operations end to end against the remote_operations table and an in-process
 * TpvServer. The server is started once for the class, so every test shares one listener. Its
 * collected Operations keep growing across tests. Each test gets a new instance whose constructor
 * empties the table; Insert adds pending rows, Start builds the worker and keeps it so Dispose
 * stops it, and WaitDone polls a row. Results are compared as the text "done retries result_text",
 * for example "1 10 data_error".
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Communications;
using Log;
using MySql.Data.MySqlClient;
using Remote_operations;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The worker's jobs through its real classes, on MariaDB and the stand-in server; they run one
    /// after another, since they share the table.
    /// </summary>
    public class WorkerTests : IDisposable
    {
        static string url = ConfigurationManager.AppSettings["url"];
        /// <summary>
        /// Declared after url on purpose: static initializers run in textual order, and StartServer
        /// reads url.
        /// </summary>
        static TpvServer.TpvServer server = StartServer();
        /// <summary>
        /// xUnit builds a new instance per test, so each test writes to and reads back its own log
        /// file.
        /// </summary>
        string logPath = Path.GetTempFileName();
        CsCommunications communications = new CsCommunications();
        Logic_Remote_operations worker;

        static TpvServer.TpvServer StartServer()
        {
            TpvServer.TpvServer started = new TpvServer.TpvServer(url.Replace("validateTPV", ""), ConfigurationManager.AppSettings["user"], ConfigurationManager.AppSettings["password"]);
            started.Start();
            return started;
        }

        public WorkerTests()
        {
            Sql("DELETE FROM remote_operations");
        }

        public void Dispose()
        {
            worker?.Dispose();
        }

        static object Sql(string sql, params object[] values)
        {
            // Each call opens its own connection, never TPVRepo's shared one, so KillConnections
            // can kill the worker's connection while excluding its own.
            using (MySqlConnection connection = new MySqlConnection(ConfigurationManager.ConnectionStrings["TPV"].ConnectionString))
            {
                connection.Open();
                MySqlCommand command = new MySqlCommand(sql, connection);
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@" + i, values[i]);
                // For Insert the INSERT yields no result set, so the scalar is LAST_INSERT_ID(),
                // which is handed back unchanged as a parameter.
                return command.ExecuteScalar();
            }
        }

        static object Insert(string operation, string post)
        {
            return Sql("INSERT INTO remote_operations (url, post) VALUES (@0, @1); SELECT LAST_INSERT_ID()", url.Replace("validateTPV", operation), post);
        }

        /// <summary>
        /// The row's done, retries and result text, once it is done or after the given seconds.
        /// </summary>
        static string WaitDone(object id, int seconds = 30)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 200 ms; on timeout the row is still reported, which lets a test check
            // that a row was left untouched.
            while (Sql("SELECT done FROM remote_operations WHERE id = @0", id).Equals(false) && watch.Elapsed.TotalSeconds < seconds)
                Thread.Sleep(200);
            return (string)Sql("SELECT CONCAT(done, ' ', retries, ' ', result_text) FROM remote_operations WHERE id = @0", id);
        }

        Logic_Remote_operations Start(string idu)
        {
            return worker = new Logic_Remote_operations(communications, new csLog(logPath), idu);
        }

        string Login()
        {
            return communications.ValidateTPV(url, ConfigurationManager.AppSettings["user"], ConfigurationManager.AppSettings["password"]).Idu;
        }

        [Fact]
        public void PendingRowsAreSent()
        {
            // The server is expected to receive the JSON in a venta field for addVenta and in a
            // comunicacion field for addArqueoCaja.
            object sale = Insert("addVenta", "{\"total\":12.5}"), count = Insert("addArqueoCaja", "{\"caja\":1}");
            Start(Login());
            Assert.Equal("1 1 ", WaitDone(sale));
            Assert.Equal("1 1 ", WaitDone(count));
            // The server's thread adds under this same lock.
            lock (server.Operations)
            {
                Assert.Contains(server.Operations, o => o.Item1.EndsWith("addVenta") && o.Item2["venta"] == "{\"total\":12.5}");
                Assert.Contains(server.Operations, o => o.Item1.EndsWith("addArqueoCaja") && o.Item2["comunicacion"] == "{\"caja\":1}");
            }
        }

        [Fact]
        public void RejectedSessionLogsInAgain()
        {
            object sale = Insert("addVenta", "{\"total\":3}");
            // An idu the server never issued gets idu_error, and the row is expected to succeed
            // only on its second attempt.
            Start("never-given");
            Assert.Equal("1 2 ", WaitDone(sale));
        }

        [Fact]
        public void RowRefusedTenTimesIsGivenUp()
        {
            // The server cannot parse this as JSON, so every attempt gets data_error until the
            // worker gives up after ten tries.
            object sale = Insert("addVenta", "not json");
            Start(Login());
            Assert.Equal("1 10 data_error", WaitDone(sale));
            Assert.Contains("ERROR Agotados los intentos", File.ReadAllText(logPath));
        }

        [Fact]
        public void DroppedConnectionIsReset()
        {
            Start(Login());
            Assert.Equal("1 1 ", WaitDone(Insert("addVenta", "{\"total\":1}")));
            // Kills the worker's database connection between passes; the next row must still go
            // through.
            KillConnections();
            Assert.Equal("1 1 ", WaitDone(Insert("addVenta", "{\"total\":2}")));
            Assert.Contains("INFO Connection must be valid and open", File.ReadAllText(logPath));
            // Lost in the middle of a pass, between a send and its save.
            Sql("INSERT INTO remote_operations (url, post) SELECT @0, '{}' FROM seq_1_to_200", url.Replace("validateTPV", "addVenta"));
            // COUNT(*) comes back as a long, hence 200L; the loop ends once the worker has
            // finished the first of these rows.
            while (Sql("SELECT COUNT(*) FROM remote_operations WHERE NOT done").Equals(200L))
                Thread.Sleep(50);
            KillConnections();
            Assert.Equal("1 1 ", WaitDone(Sql("SELECT MAX(id) FROM remote_operations")));
            Assert.True(worker.GetStatus());
        }

        static void KillConnections()
        {
            foreach (string id in ((string)Sql("SELECT GROUP_CONCAT(id) FROM information_schema.processlist WHERE db = DATABASE() AND id <> CONNECTION_ID()")).Split(','))
                Sql("KILL @0", id);
        }

        [Fact]
        public void BriefOutageIsWaitedOut()
        {
            Start(Login());
            // For two seconds the worker's queries find no table; afterwards it must still be
            // running and sending.
            Sql("RENAME TABLE remote_operations TO remote_operations_away");
            Thread.Sleep(2000);
            Sql("RENAME TABLE remote_operations_away TO remote_operations");
            Assert.Equal("1 1 ", WaitDone(Insert("addVenta", "{\"total\":5}")));
            Assert.True(worker.GetStatus());
        }

        [Fact]
        public void TestConnectionNameStartsNoWorker()
        {
            string config = Path.GetTempFileName();
            // Replaces every attribute written exactly value="TPV". Running in a new AppDomain
            // makes ConfigurationManager read this copy instead of its cached settings.
            File.WriteAllText(config, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile).Replace("value=\"TPV\"", "value=\"TPVtest\""));
            AppDomain domain = AppDomain.CreateDomain("test", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            domain.DoCallBack(() =>
            {
                Logic_Remote_operations unstarted = new Logic_Remote_operations(null, null, null);
                Assert.False(unstarted.GetStatus());
                unstarted.Dispose();
            });
            AppDomain.Unload(domain);
        }

        [Fact]
        public void DisposeStopsAndRestartResumes()
        {
            Start(Login()).Dispose();
            Assert.False(worker.GetStatus());
            object sale = Insert("addVenta", "{\"total\":4}");
            // Waits only three seconds and expects the stopped worker to leave the row at done 0
            // and retries 0.
            Assert.Equal("0 0 ", WaitDone(sale, 3));
            worker.Restart();
            Assert.True(worker.GetStatus());
            Assert.Equal("1 1 ", WaitDone(sale));
            worker.Restart();
            // After a second Restart, a row that is always refused is expected to have between one
            // and six attempts within five seconds.
            Assert.InRange(int.Parse(WaitDone(Insert("addVenta", "not json"), 5).Split(' ')[1]), 1, 6);
        }
    }
}
