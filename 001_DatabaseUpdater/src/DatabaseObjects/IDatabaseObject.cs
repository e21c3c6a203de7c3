/*
 * Defines the contract each database change implements, and a three-value State enumeration of
 * Update, Create and Leave.
 */
using System;
using System.Data.SqlClient;

namespace DatabaseUpdater.DatabaseObjects
{
	public interface IDatabaseObject
	{
		#region public methods
       bool IsValid(SqlTransaction transaction);
       void SetQuery(String updateText);
       bool Execute(SqlTransaction transaction);

		#endregion


	}
	public enum State{
		Update, Create, Leave
	}
}
