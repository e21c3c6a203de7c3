/*
 * Creates a table only when no object with that name exists under dbo. IsValid looks the name up
 * through object_id in sysobjects and returns true when it is absent. Execute then runs the
 * statement given to SetQuery in the caller's transaction, logging and returning false on failure.
 * An existing table is never altered.
 */
using System;
using System.Data.SqlClient; 

namespace DatabaseUpdater.DatabaseObjects
{
	public class Table : IDatabaseObject
	{
		private SqlConnection connection;
		private string name = string.Empty;
        private string query = string.Empty;

        public Table(SqlConnection connection, string name)
		{
			this.connection	= connection;
			this.name = name;
		}

		public bool IsValid(SqlTransaction transaction)
		{
			SqlCommand command = new SqlCommand("select * from dbo.sysobjects where id = object_id(@objectName)", connection);
			// The name is wrapped in brackets as given, so object_id resolves it under the dbo
			// schema.
			command.Parameters.AddWithValue("@objectName", "[dbo].[" + name + "]");
			command.Transaction = transaction;
			SqlDataReader reader = command.ExecuteReader();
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
				UpdateEngine.Instance.LogMessage("Could not create table " + name + "\n" + exception.ToString());
			}

			return false;
		}
	}
}
