/*
 * Creates a view only when none with that name exists. IsValid checks INFORMATION_SCHEMA.VIEWS,
 * which matches on name across all schemas, and returns true when no row is found. Execute runs
 * the statement set through SetQuery in the caller's transaction, logging and returning false on
 * error. An existing view is left unchanged even if its definition differs.
 */
using System;
using System.Data.SqlClient;

namespace DatabaseUpdater.DatabaseObjects
{
	public class View : IDatabaseObject
	{
		private SqlConnection connection;
		private string name = string.Empty;
        private string query = string.Empty;

        public View(SqlConnection connection, string name)
		{
			this.connection	= connection;
			this.name = name;
		}

		public bool IsValid(SqlTransaction transaction)
		{
            SqlCommand command = new SqlCommand("SELECT * FROM INFORMATION_SCHEMA.VIEWS WHERE TABLE_NAME=@name", connection);
            command.Parameters.AddWithValue("@name", name ?? string.Empty);
    		command.Transaction = transaction;
			SqlDataReader reader = command.ExecuteReader();
			// Only the presence of a row matters, and the reader is closed on both paths before
			// returning.
			bool tableExists = reader.Read();
			if (tableExists)
			{
                reader.Close();
				return false;
            }
			else
			{
                reader.Close();
                return true;
            }
		}

		public void SetQuery(string aQuery)
		{
			query = aQuery;
		}

		public bool Execute(SqlTransaction transaction)
		{
			SqlCommand command = new SqlCommand(query, connection);
			command.Transaction = transaction;

			try
			{
                command.ExecuteNonQuery();
				return true;
			}
			
			catch (Exception exception)
			{
				UpdateEngine.Instance.LogMessage("Could not create view " + name + "\n" + exception.ToString());
			}

			return false;
		}
	}
}
