/*
 * Makes sure a table's primary key covers a given set of columns, dropping and recreating the key
 * when it does not. IsValid must run before Execute. It records in keyState whether the key is
 * missing, outdated or fine, and keeps the existing index name for the drop. Execute then drops
 * the old key if needed and runs the statement set by SetQuery, all inside the caller's
 * transaction.
 */
using System;
using System.Data.SqlClient;

namespace DatabaseUpdater.DatabaseObjects
{
	public class PrimaryKey : IDatabaseObject
	{
		private SqlConnection connection;
		private string tableName = string.Empty;
		private string query = string.Empty;
		private string[] indices;
		private string keyName = string.Empty;
		private State keyState = State.Create;

		public PrimaryKey(SqlConnection connection, string tableName, string[] indices)
		{
			this.connection	= connection;
			this.tableName	= tableName;
			this.indices	= indices;
		}

		public bool IsValid(SqlTransaction transaction)
		{
			SqlCommand tableCommand = new SqlCommand("select * from dbo.sysobjects where id = object_id(@objectName)", connection);
			tableCommand.Parameters.AddWithValue("@objectName", "[dbo].[" + tableName + "]");
			tableCommand.Transaction = transaction;
			SqlDataReader reader = tableCommand.ExecuteReader();
			// A missing table returns true at once without touching keyState. Execute then runs
			// the create statement with whatever state was set before, which is Create initially.
			bool tableExists = reader.Read();
			reader.Close();
			if (tableExists)
			{
				SqlCommand command = new SqlCommand("EXEC sp_helpindex @objectName", connection);
				command.Parameters.AddWithValue("@objectName", tableName);
				command.Transaction = transaction;
				SqlDataReader indexReader	= command.ExecuteReader();
				keyState = State.Create;                
				// Rows of sp_helpindex are read until the primary key's, and each column must be one
				// of its comma-separated key columns. With index_keys "Id, Name" and indices {"Id"},
				// every column is found and the key is left alone. With {"Code"} or {"I"}, the key is
				// marked for update.
				bool keyFound;
				while ((keyFound = indexReader.Read()) && indexReader["index_description"].ToString().IndexOf("primary key") < 0) { }
				if (keyFound)
				{
					string[] keyColumns = Array.ConvertAll(indexReader["index_keys"].ToString().Split(','), key => key.Trim());
					for (int i = 0; i < indices.Length; i++)
					{
						if (Array.IndexOf(keyColumns, indices[i]) < 0)
						{
							keyState = State.Update;
							keyName = indexReader["index_name"].ToString();
							indexReader.Close();
							return true;
						}
					}
					indexReader.Close();
					keyState = State.Leave;
					return false;
				}
				else
				{
					indexReader.Close();
					keyState = State.Create;
					return true;
				}
			}
			else
			{
				return true;
			}
		}

		public void SetQuery(string aQuery)
		{
			query = aQuery;
		}

		public bool Execute(SqlTransaction transaction)
		{
			try
			{
				if (keyState == State.Update)
				{
					// Closing brackets in the names are doubled so the bracket-quoted identifiers
					// stay intact.
					SqlCommand command = new SqlCommand("ALTER TABLE [" + tableName.Replace("]", "]]") + "] DROP [" + keyName.Replace("]", "]]") + "]", connection);
					command.Transaction = transaction;
					command.ExecuteNonQuery();
				}
			}
			catch (Exception exception)
			{
				UpdateEngine.Instance.LogMessage("Could not drop primary key \n" + exception.ToString());
				return false;
			}
			try
			{
				SqlCommand command = new SqlCommand(query, connection);
				command.Transaction = transaction;
				command.ExecuteNonQuery();
				return true;
			}
			catch (Exception exception)
			{
				UpdateEngine.Instance.LogMessage("Could not create primary key \n" + exception.ToString());
				return false;
			}
		}
	}
}
