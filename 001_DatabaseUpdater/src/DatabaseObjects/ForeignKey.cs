/*
 * Creates a foreign key constraint only when no object with that name exists under dbo. IsValid
 * looks the name up through object_id in sysobjects inside the caller's transaction and returns
 * true when it is absent. Execute then runs the statement given to SetQuery in that transaction,
 * logging and returning false on failure.
 */
using System;
using System.Data.SqlClient;

namespace DatabaseUpdater.DatabaseObjects
{
	public class ForeignKey : IDatabaseObject
	{
		private SqlConnection connection;
		private string name = string.Empty;
		private string query = string.Empty;

		public ForeignKey(SqlConnection connection, string name)
		{
			this.connection	= connection;
			this.name = name;
		}

		public bool IsValid(SqlTransaction transaction)
		{
			SqlCommand command = new SqlCommand("select * from dbo.sysobjects where id = object_id(@objectName)", connection);
			command.Parameters.AddWithValue("@objectName", "[dbo].[" + name + "]");
			command.Transaction = transaction;
			SqlDataReader reader = command.ExecuteReader();
			bool keyExists = reader.Read();
			reader.Close();
			return !keyExists;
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
				UpdateEngine.Instance.LogMessage("Could not create foreign key " + name + "\n" + exception.ToString());
			}
			return false;
		}
	}
}
