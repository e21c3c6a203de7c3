/*
 * Wraps an arbitrary SQL statement that is always treated as needing to run, since IsValid returns
 * true. Execute runs the text set by SetQuery inside the given transaction. On failure it logs the
 * statement text and returns false.
 */
using System;
using System.Data.SqlClient;

namespace DatabaseUpdater.DatabaseObjects
{
	public class Query : IDatabaseObject
	{
		private string query;
		private SqlConnection connection;

		public Query(SqlConnection connection)
		{
			this.connection = connection;
		}

		public bool IsValid(SqlTransaction transaction)
		{
			return true;
		}

		public void SetQuery(string aQuery)
		{
			query = aQuery;
		}

		public bool Execute(SqlTransaction transaction)
		{
			try
			{
				SqlCommand command = new SqlCommand(query, connection);
				command.Transaction = transaction;
				command.ExecuteNonQuery();
				return true;
			}
			catch (Exception exception)
			{
				UpdateEngine.Instance.LogMessage("Could not execute query [" + query + "]\n" + exception.ToString());
			}
			return false;
		}
	}
}
