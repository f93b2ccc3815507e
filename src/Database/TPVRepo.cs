using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using MySql.Data.MySqlClient;

namespace Database
{
    /// <summary>
    /// Repository over the TPV database: one connection, opened on first use and kept for the
    /// program's life.
    /// </summary>
    public static class TPVRepo
    {
        private static MySqlConnection instance = null;

        private static MySqlConnection Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MySqlConnection(ConfigurationManager.ConnectionStrings[ConfigurationManager.AppSettings["TPVConnectionStringName"]].ConnectionString);
                    instance.Open();
                }
                return instance;
            }
        }

        /// <summary>
        /// Drops the connection, so that the next call opens a new one.
        /// </summary>
        public static void ResetInstance()
        {
            if (instance != null)
                instance.Dispose();
            instance = null;
        }

        /// <summary>
        /// The rows of T's table: T's name without its "Cs" prefix.
        /// </summary>
        public static class Record<T> where T : new()
        {
            private static string table = typeof(T).Name.Substring(2).ToLower();

            public static IEnumerable<T> GetObjectBy(string field, object value, string field2, object value2)
            {
                MySqlCommand command = new MySqlCommand("SELECT * FROM " + table + " WHERE " + field + " = @value" + (field2 != null ? " AND " + field2 + " = @value2" : ""), Instance);
                command.Parameters.AddWithValue("@value", value);
                command.Parameters.AddWithValue("@value2", value2);
                List<T> rows = new List<T>();
                using (MySqlDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        T row = new T();
                        foreach (var property in typeof(T).GetProperties())
                            property.SetValue(row, Convert.ChangeType(reader[property.Name], property.PropertyType));
                        rows.Add(row);
                    }
                return rows;
            }

            /// <summary>
            /// Writes every property of row into the row of the same Id.
            /// </summary>
            public static void Save(T row)
            {
                var properties = typeof(T).GetProperties();
                MySqlCommand command = new MySqlCommand("UPDATE " + table + " SET " + string.Join(", ", properties.Select(p => p.Name + " = @" + p.Name)) + " WHERE id = @Id", Instance);
                foreach (var property in properties)
                    command.Parameters.AddWithValue("@" + property.Name, property.GetValue(row));
                command.ExecuteNonQuery();
            }
        }
    }
}
