/*
 * Creates a stored procedure, or drops and recreates it when its stored text differs from the
 * supplied definition. SetQuery must be called before IsValid, because IsValid compares that text
 * with the definition returned by sp_helptext. The resulting procedureState tells Execute whether
 * to drop first. Neither command is wrapped in a try block here, so SQL errors reach the caller.
 */
using System;
using System.Text;
using System.Data.SqlClient;

namespace DatabaseUpdater.DatabaseObjects
{
	public class StoredProcedure : IDatabaseObject
	{
		private SqlConnection connection;
		private string name = string.Empty;
		private string query = string.Empty;
		private State procedureState = State.Create;

		public StoredProcedure(SqlConnection connection, string name)
		{
			this.connection	= connection;
			this.name = name;
		}

		public bool IsValid(SqlTransaction transaction)
		{
			string select = "SELECT * FROM sysobjects WHERE name = @name";
			SqlCommand selectCommand = new SqlCommand(select, connection);
			selectCommand.Parameters.AddWithValue("@name", name ?? string.Empty);
			selectCommand.Transaction = transaction;
			SqlDataReader reader = selectCommand.ExecuteReader();
			// A missing object returns true and leaves procedureState unchanged. That state starts
			// as Create, so Execute only runs the create statement.
			bool objectExists = reader.Read();
			reader.Close();
			if (objectExists)
			{
				string command = "DECLARE @RC int " +
								 "EXEC @RC = [dbo].[sp_helptext] @name";

				SqlCommand helpTextCommand = new SqlCommand(command, connection);
				helpTextCommand.Parameters.AddWithValue("@name", name ?? string.Empty);
				helpTextCommand.Transaction = transaction;
				SqlDataReader helpTextReader = helpTextCommand.ExecuteReader();
				procedureState = State.Create;

				StringBuilder buffer = new StringBuilder();
				while (helpTextReader.Read())
				{
					buffer.Append(helpTextReader["Text"].ToString());
				}
				// sp_helptext returns the definition in chunks, which are joined and compared
				// exactly. Any difference in whitespace or case therefore leads to a drop and
				// recreate.
				if (query == buffer.ToString())
				{
					procedureState = State.Leave;
				}
				else
				{
					procedureState = State.Update;
				}
				helpTextReader.Close();
				if (procedureState == State.Create || procedureState == State.Update)
				{
					return true;			
				}
				else
				{
					return false;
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
			if (procedureState == State.Update)
			{
				SqlCommand dropCommand = new SqlCommand("DROP PROCEDURE [dbo].[" + name.Replace("]", "]]") + "]", connection);
				dropCommand.Transaction = transaction;
				dropCommand.ExecuteNonQuery();                    
			}
			SqlCommand createCommand = new SqlCommand(query, connection);
			createCommand.Transaction = transaction;
			createCommand.ExecuteNonQuery();                    

			return true;
		}
	}
}
