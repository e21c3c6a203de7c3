using System;
using System.Data.SqlClient;

namespace DatabaseUpdater.Tests
{
    /// <summary>Talks to the SQL Server stand-in that the README's test command starts.</summary>
    static class Server
    {
        public const string Name = "localhost";

        public static string ConnectionString(string database)
        {
            return "Integrated Security=True;database=" + database + ";server=" + Name + ";Connect Timeout=5";
        }

        public static object Scalar(string database, string sql)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString(database)))
            {
                connection.Open();
                return new SqlCommand(sql, connection).ExecuteScalar();
            }
        }

        /// <summary>A database made for one test, through the program's own CreateDatabase.</summary>
        public static string NewDatabase(string prefix)
        {
            string name = prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
            if (!UpdateEngine.CreateDatabase(Name, name)) throw new InvalidOperationException("could not create " + name);
            return name;
        }
    }
}
