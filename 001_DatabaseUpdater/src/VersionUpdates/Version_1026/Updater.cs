/*
 * Upgrades a connected SQL Server database from 1.0.25 to 1.0.26 inside one transaction, then
 * corrects the image and export paths stored in RuntimePolicy. ExecuteUpdate loads this version's
 * update objects, runs them through RunUpdates and commits. Only after the commit does it call
 * FixImagePath, whose commands run on the connection with no transaction. FixImagePath replaces
 * two known stale values of each path. For one of the old image paths it also moves the .tif files
 * from that path's Batch and Plate folders into matching folders under the common application data
 * folder. When a file of the same name is already there, MoveFileAndUpdateDB moves the file under
 * a fresh name and records that name in the table row whose checksum matches.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using DatabaseUpdater;
using DatabaseUpdater.DatabaseObjects;

namespace DatabaseUpdater.VersionUpdates.Version_1026
{
    /// <summary>
    /// The Updater class provides methods for upgrading the
    /// protocol database to the current version
    /// </summary>
    public class Updater : IDatabaseUpdater
	{
		private SqlConnection connection;
		private UpdateProgressEventHandler onUpgradeProgress;

		public SqlConnection Connection
		{
			get
			{
				return connection;
			}
			set
			{
				connection = value;
			}
		}

		/// <summary>
		/// Call this method to update the protocol SQL server database.
		/// Returns true on success. If any errors are encountered the
		/// update is rolled back and false is returned.
		/// </summary>
		public bool ExecuteUpdate()
		{
			// This call is outside the try, so a failure to start the transaction reaches the
			// caller as an exception instead of a false result.
			SqlTransaction transaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + VersionTo);
			try
			{
				if
					(onUpgradeProgress != null)
				{
					onUpgradeProgress(this, new UpdateProgressEventArgs(0, "Adding new objects"));
				}

				IDatabaseObject[] dbObjects = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1026.Scripts.xml", connection);
				RunUpdates(dbObjects, transaction);

				if (onUpgradeProgress != null)
				{
					onUpgradeProgress(this, new UpdateProgressEventArgs(0, "Update to version " + VersionTo + " is complete."));
				}

				transaction.Commit();

                // the image and export paths are corrected once the update has been committed
                FixImagePath(connection);
			}
			catch (Exception ex)
			{
				// Failures from FixImagePath also land here, after the commit. The method then
				// returns false, yet the version's updates stay committed and any files already
				// moved stay moved.
				UpdateEngine.Instance.LogMessage(ex.ToString());
				// After the commit the transaction has no connection and nothing left to undo.
				if (transaction.Connection != null) transaction.Rollback();

				if
					(onUpgradeProgress != null)
				{
					onUpgradeProgress(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + VersionTo + " HAS FAILED!"));
				}

				return false;
			}

			return true;
		}

        private void FixImagePath(SqlConnection connection)
        {
            string imagePath = string.Empty;
            string exportPath = string.Empty;

            bool updateRequired = false;

            string getPath = "SELECT ImagePath, ExportPath FROM RuntimePolicy";
            SqlCommand pathCommand = new SqlCommand(getPath, connection);
            // Only the first RuntimePolicy row is read. With no rows, both paths stay empty, match
            // none of the known values, and nothing is written back.
            SqlDataReader pathReader = pathCommand.ExecuteReader();
            if (pathReader.HasRows)
            {
                pathReader.Read();
                imagePath = pathReader["ImagePath"].ToString();
                exportPath = pathReader["ExportPath"].ToString();
            }
            pathReader.Close();

            /// wrong path may have been registered, make sure this gets corrected.  Distinguish between the two wrong paths test corrected path included
            if (imagePath == "{commonappdata}\\..\\..\\..\\Draberen\\ProtoCOL\\Database\\Images" || imagePath == @"C:\Documents and Settings\All Users\Application Data\..\..\..\Synbiosis\ProtoCOL\Database\Images")
            {
                /// move all files from that wrong directory to the correct directory
                if (imagePath == @"C:\Documents and Settings\All Users\Application Data\..\..\..\Synbiosis\ProtoCOL\Database\Images")
                {
                    // Starts empty, so if the Batch folder is missing or unreadable the empty
                    // catch swallows the exception and nothing is moved.
                    string[] batchFiles = new string[0];
                    try
                    {
                        batchFiles = Directory.GetFiles(Path.Combine(imagePath, "Batch"), "*.tif");
                    }
                    catch { }

                    foreach (string batch in batchFiles)
                    {
                        string destFile = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Draberen\ProtoCOL\Database\Images\Batch"), Path.GetFileName(batch));
                        // An existing destination file is never overwritten. If no BatchImage row
                        // matches this file's checksum, MoveFileAndUpdateDB returns false and the
                        // file stays in the old folder.
                        if (File.Exists(destFile))
                        {
                            MoveFileAndUpdateDB("BatchImage", "Batch", destFile, batch);
                        }
                        else
                        {
                            File.Move(batch, destFile);
                        }
                    }
                    string[] plateFiles = new string[0];
                    try
                    {
                        plateFiles = Directory.GetFiles(Path.Combine(imagePath, "Plate"), "*.tif");
                    }
                    catch { }

                    foreach (string plate in plateFiles)
                    {
                        string destFile = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Draberen\ProtoCOL\Database\Images\Plate"), Path.GetFileName(plate));
                        if (File.Exists(destFile))
                        {
                            // A plate image may belong to any of seven tables. They are tried in
                            // this order, the first table with a checksum match takes the file,
                            // and the remaining tables are skipped. If none matches, the file
                            // stays where it is.
                            bool movedFile = false;
                            if (!movedFile)
                            {
                                movedFile = MoveFileAndUpdateDB("PourPlateImages", "Plate", destFile, plate);
                            }
                            if (!movedFile)
                            {
                                movedFile = MoveFileAndUpdateDB("DilutionSeriesImages", "Plate", destFile, plate);
                            }
                            if (!movedFile)
                            {
                                movedFile = MoveFileAndUpdateDB("SpiralPlateImages", "Plate", destFile, plate);
                            }
                            if (!movedFile)
                            {
                                movedFile = MoveFileAndUpdateDB("MultiSectorPlateImages", "Plate", destFile, plate);
                            }
                            if (!movedFile)
                            {
                                movedFile = MoveFileAndUpdateDB("OPKAPlateImages", "Plate", destFile, plate);
                            }
                            if (!movedFile)
                            {
                                movedFile = MoveFileAndUpdateDB("InhibitionImages", "Plate", destFile, plate);
                            }
                            if (!movedFile)
                            {
                                movedFile = MoveFileAndUpdateDB("AntibioticImages", "Plate", destFile, plate);
                            }
                        }
                        else
                        {
                            File.Move(plate, destFile);
                        }
                    }


                }
                // This is reached for either old image path, but files are moved only for the
                // absolute one. The stored image path is replaced in both cases.
                updateRequired = true;
                imagePath = @"{commonappdata}\Synbiosis\ProtoCOL\Database\Images";
            }

            if (exportPath == "{commonappdata}\\..\\..\\..\\Draberen\\ProtoCOL\\Database\\Export" || exportPath == @"C:\Documents and Settings\All Users\Application Data\..\..\..\Synbiosis\ProtoCOL\Database\Export")
            {
                exportPath = "{commonappdata}\\Draberen\\ProtoCOL\\Database\\Export";
                updateRequired = true;
            }

            if (updateRequired)
            {
                // Both values are written even when only one changed, and the unchanged one keeps
                // the value read above. There is no WHERE clause, so every RuntimePolicy row
                // receives them.
                pathCommand = new SqlCommand("UPDATE RuntimePolicy SET ImagePath=@ImagePath, ExportPath=@ExportPath", connection);
                pathCommand.Parameters.AddWithValue("@ImagePath", imagePath);
                pathCommand.Parameters.AddWithValue("@ExportPath", exportPath);
                pathCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Moves filename, a full source path, into the folder of filetoCheck under a name not yet
        /// taken there. It then points the matching databaseTable row at that name and returns
        /// true. If no row's checksum matches, it returns false and nothing is moved or written.
        /// </summary>
        private bool MoveFileAndUpdateDB(string databaseTable, string plateOrBatch, string filetoCheck, string filename)
        {
            // Rows store a relative name such as \Plate\a.tif, and the newest ID is checked first.
            // The table name goes into the SQL text directly; only the fixed names passed by
            // FixImagePath reach it.
            string tableData = "SELECT ID,CheckSum, Filename FROM " + databaseTable + " WHERE Filename=@Filename ORDER BY ID DESC";
            SqlCommand dataCommand = new SqlCommand(tableData, connection);
            dataCommand.Parameters.AddWithValue("@Filename", "\\" + plateOrBatch + "\\" + Path.GetFileName(filename));
            SqlDataReader dataReader = dataCommand.ExecuteReader();
            while (dataReader.Read())
            {
                // Both columns are unboxed straight to long, so they must come back as 64-bit
                // integers or the cast throws. The stored checksum is then compared by its low 32
                // bits against the checksum computed for the file.
                long databaseCheckSum = (long)dataReader["CheckSum"];
                long id = (long)dataReader["ID"];
                if (Altevan.Bio.ProtoCOL.Security.Crc32.GetCheckSum(filename) == (uint)databaseCheckSum)
                {
                    /// update the table
                    string newFileName = filename;
                    // Inserts .x before the extension until the name is free in the destination
                    // folder. If a.tif is taken, the file becomes a.x.tif, or a.x.x.tif if that is
                    // taken too.
                    while (File.Exists(Path.Combine(Path.GetDirectoryName(filetoCheck), newFileName)))
                    {
                        newFileName = Path.GetFileNameWithoutExtension(newFileName) + ".x" + Path.GetExtension(newFileName);
                    }

                    try
                    {
                        File.Move(filename, Path.Combine(Path.GetDirectoryName(filetoCheck), newFileName));
                    }
                    catch
                    {
                        // The reader is closed before rethrowing, and the exception then reaches
                        // the catch in ExecuteUpdate.
                        dataReader.Close();
                        throw;
                    }

                    // Closed before the UPDATE because a SqlConnection allows only one open reader
                    // at a time unless multiple active result sets are enabled.
                    dataReader.Close();

                    tableData = "UPDATE " + databaseTable + " SET Filename=@Filename WHERE ID=@ID";
                    dataCommand = new SqlCommand(tableData, connection);
                    dataCommand.Parameters.AddWithValue("@Filename", @"\" + plateOrBatch + @"\" + newFileName);
                    dataCommand.Parameters.AddWithValue("@ID", id);
                    dataCommand.ExecuteNonQuery();
                    // Stops at the first match, so older rows with the same name and checksum keep
                    // their old Filename.
                    return true;
                }
            }
            if (!dataReader.IsClosed) dataReader.Close();
            return false;
        }

        /// <summary>
		/// Use this method to determine if the currently connected SQL server
		/// database requires being updated
		/// </summary>
		public bool DatabaseNeedsUpdating()
		{
			bool databaseNeedsUpdating = false;
			SqlCommand checkForVersion = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version='" + VersionTo + "'", connection);
			try
			{
				// Any row means 1.0.26 is already recorded. An empty result, or a SqlException
				// from the query, means the update is needed.
				SqlDataReader reader = checkForVersion.ExecuteReader();
				if
					(!reader.Read())
				{
					databaseNeedsUpdating = true;
				}
				reader.Close();

				return databaseNeedsUpdating;
			}
			catch (SqlException)
			{
				UpdateEngine.Instance.LogMessage("The " + VersionTo + " update does not exist. Updates will be applied.");
				return true;
			}
		}

		public event UpdateProgressEventHandler UpgradeProgressEvent
		{
			add
			{
				// Lock-free subscribe. The handler is combined onto a snapshot and published only
				// if the field still holds that snapshot; otherwise the loop retries with the
				// newer value that CompareExchange returns.
				UpdateProgressEventHandler handler = onUpgradeProgress;
				UpdateProgressEventHandler assumed;

				do
				{
					assumed = handler;
					UpdateProgressEventHandler combined = (UpdateProgressEventHandler)Delegate.Combine(assumed, value);
					handler = System.Threading.Interlocked.CompareExchange<UpdateProgressEventHandler>(ref onUpgradeProgress, combined, assumed);
				}
				while (handler != assumed);
			}
			remove
			{
				UpdateProgressEventHandler handler = onUpgradeProgress;
				UpdateProgressEventHandler assumed;

				do
				{
					assumed = handler;
					UpdateProgressEventHandler removed = (UpdateProgressEventHandler)Delegate.Remove(assumed, value);
					handler = System.Threading.Interlocked.CompareExchange<UpdateProgressEventHandler>(ref onUpgradeProgress, removed, assumed);
				}
				while (handler != assumed);
			}

		}

		public string VersionFrom
		{
			get
			{
				return "1.0.25";
			}
		}

		public string VersionTo
		{
			get
			{
				return "1.0.26";
			}
		}

		private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
		{
			// Steps start at 1 and use integer division, so 3 objects report 33, 66 and 100
			// percent. An empty array runs no step and divides nothing.
			int step = 1;
			foreach (IDatabaseObject updateStatement in dbObjects)
			{
				if
					(onUpgradeProgress != null)
				{
					onUpgradeProgress(this, new UpdateProgressEventArgs(step * 100 / dbObjects.Length, "Validating Update " + step + " of " + dbObjects.Length));
				}

				if
					(updateStatement.IsValid(transaction))
				{
					if
					(onUpgradeProgress != null)
					{
						onUpgradeProgress(this, new UpdateProgressEventArgs(step * 100 / dbObjects.Length, "Executing Update " + step + " of " + dbObjects.Length));
					}

					if
						(!updateStatement.Execute(transaction))
					{
						if
							(onUpgradeProgress != null)
						{
							onUpgradeProgress(this, new UpdateProgressEventArgs(step * 100 / dbObjects.Length, "Update " + step + " of " + dbObjects.Length + " failed"));
						}
						// This stops the remaining objects, and the catch in ExecuteUpdate rolls
						// back those already executed.
						throw new Exception("Database update has failed");
					}
					else
					{
						if
							(onUpgradeProgress != null)
						{
							onUpgradeProgress(this, new UpdateProgressEventArgs(step * 100 / dbObjects.Length, "Update " + step + " of " + dbObjects.Length + " completed"));
						}
					}
				}
				else
				{
					if
						(onUpgradeProgress != null)
					{
						onUpgradeProgress(this, new UpdateProgressEventArgs(step * 100 / dbObjects.Length, "Update " + step + " of " + dbObjects.Length + " is not required"));
					}
				}

				++step;
			}
		}
	}
}
