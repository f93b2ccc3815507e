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
        static TpvServer.TpvServer server = StartServer();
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
            worker.Dispose();
        }

        static object Sql(string sql, params object[] values)
        {
            using (MySqlConnection connection = new MySqlConnection(ConfigurationManager.ConnectionStrings["TPV"].ConnectionString))
            {
                connection.Open();
                MySqlCommand command = new MySqlCommand(sql, connection);
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@" + i, values[i]);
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
            object sale = Insert("addVenta", "{\"total\":12.5}"), count = Insert("addArqueoCaja", "{\"caja\":1}");
            Start(Login());
            Assert.Equal("1 1 ", WaitDone(sale));
            Assert.Equal("1 1 ", WaitDone(count));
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
            Start("never-given");
            Assert.Equal("1 2 ", WaitDone(sale));
        }

        [Fact]
        public void RowRefusedTenTimesIsGivenUp()
        {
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
            foreach (string id in ((string)Sql("SELECT GROUP_CONCAT(id) FROM information_schema.processlist WHERE db = DATABASE() AND id <> CONNECTION_ID()")).Split(','))
                Sql("KILL @0", id);
            Assert.Equal("1 1 ", WaitDone(Insert("addVenta", "{\"total\":2}")));
            Assert.Contains("INFO Connection must be valid and open", File.ReadAllText(logPath));
        }

        [Fact]
        public void DisposeStopsAndRestartResumes()
        {
            Start(Login()).Dispose();
            Assert.False(worker.GetStatus());
            object sale = Insert("addVenta", "{\"total\":4}");
            Assert.Equal("0 0 ", WaitDone(sale, 3));
            worker.Restart();
            Assert.True(worker.GetStatus());
            Assert.Equal("1 1 ", WaitDone(sale));
            worker.Restart();
            Assert.InRange(int.Parse(WaitDone(Insert("addVenta", "not json"), 5).Split(' ')[1]), 1, 6);
        }
    }
}
