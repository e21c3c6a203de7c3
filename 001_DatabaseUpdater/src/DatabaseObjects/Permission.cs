/*
 * Checks whether a role already holds a given permission on a database object, and runs a
 * statement supplied by the caller to grant it. IsValid queries sp_helprotect inside the given
 * transaction and returns true when no matching action row is found. SetQuery stores the statement
 * that Execute runs on the same connection and transaction. Execute does not read the state
 * recorded by IsValid.
 */
using System;
using System.Data.SqlClient;

namespace DatabaseUpdater.DatabaseObjects
{
	public class Permission : IDatabaseObject
	{
		private SqlConnection connection;
		private string roleName = string.Empty;
		private string objectName = string.Empty;
		private string action = string.Empty;
		private State permissionState = State.Update;
		string query = string.Empty;

		public Permission(SqlConnection connection, string objectName, string roleName, string action)
		{
			this.connection	= connection;
			this.roleName	= roleName;
			this.objectName = objectName;
			this.action = action;
		}

		public bool IsValid(SqlTransaction transaction)
		{
			// @grantorname is declared but never set, so it reaches sp_helprotect as NULL. The
			// value 'o,s' asks for both object and statement permissions.
			SqlCommand command = new SqlCommand("DECLARE @RC int " +
				"DECLARE @grantorname nvarchar(128) " +
				"DECLARE @permissionarea varchar(10) " +
				"SET @permissionarea = 'o,s' " +
				"EXEC @RC = [sp_helprotect] @name, @username, @grantorname, @permissionarea",connection);
			command.Parameters.AddWithValue("@name", objectName ?? string.Empty);
			command.Parameters.AddWithValue("@username", roleName ?? string.Empty);
			command.Transaction = transaction;

			try
			{
				SqlDataReader reader = command.ExecuteReader();
				// The state starts as Create and becomes Leave if any row's Action equals the
				// wanted action, ignoring case. For example, action "select" matches a row
				// "Select", so IsValid returns false.
				permissionState = State.Create;
				while (reader.Read())
				{
					string actionValue = reader["Action"].ToString();                    
					if (actionValue.ToUpper() == action.ToUpper())
					{
						permissionState = State.Leave;
					}
				}
				reader.Close();
				if (permissionState == State.Create)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			catch (SqlException exception)
			{
				// The error is only logged, and control falls through to return true.
				UpdateEngine.Instance.LogMessage("Could not update object permission \n" + exception.ToString());
			}
			return true;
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
				UpdateEngine.Instance.LogMessage("Could not set " + action + " permission for user " + roleName + " on object " + objectName + "\n" + exception.ToString());
			}
			return false;
		}
	}
}
