/*
 * Adds or changes one column of a table. IsValid reads the column from INFORMATION_SCHEMA.COLUMNS
 * inside the caller's transaction and returns true when it is missing or, as updateType asks,
 * different: 0 only adds a missing column, 1 also changes a column of another data type, and 2
 * also changes one of another precision (character length or numeric precision). Execute runs the
 * statement given to SetQuery in that transaction, logging and returning false on failure.
 */
using System;
using System.Data.SqlClient;

namespace DatabaseUpdater.DatabaseObjects
{
	public class Column : IDatabaseObject
	{
		private SqlConnection connection;
		private string columnName = string.Empty;
		private string tableName = string.Empty;
		private string precision = string.Empty;
		private string dataType = string.Empty;
		private int updateType;
		private string query = string.Empty;

		public Column(SqlConnection connection, string columnName, string tableName, string precision, string dataType, int updateType)
		{
			this.connection	= connection;
			this.columnName = columnName;
			this.tableName = tableName;
			this.precision = precision;
			this.dataType = dataType;
			this.updateType = updateType;
		}

		public bool IsValid(SqlTransaction transaction)
		{
			SqlCommand command = new SqlCommand("SELECT DATA_TYPE, COALESCE(CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION) AS PRECISION FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @tableName AND COLUMN_NAME = @columnName", connection);
			command.Parameters.AddWithValue("@tableName", tableName ?? string.Empty);
			command.Parameters.AddWithValue("@columnName", columnName ?? string.Empty);
			command.Transaction = transaction;
			SqlDataReader reader = command.ExecuteReader();
			bool valid = true;
			if (reader.Read())
			{
				bool typeDiffers = !string.Equals(reader["DATA_TYPE"].ToString(), dataType.Trim(), StringComparison.OrdinalIgnoreCase);
				bool precisionDiffers = reader["PRECISION"].ToString() != precision.Trim();
				valid = (updateType >= 1 && typeDiffers) || (updateType >= 2 && precisionDiffers);
			}
			reader.Close();
			return valid;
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
				UpdateEngine.Instance.LogMessage("Could not update column " + tableName + "." + columnName + "\n" + exception.ToString());
			}
			return false;
		}
	}
}
