/*
 * Defines the contract for version updaters: checking whether an update is needed, running it on a
 * shared connection and raising progress events.
 */
using System;
using System.Data.SqlClient;

namespace DatabaseUpdater.VersionUpdates
{
    public interface IDatabaseUpdater
    {
        bool DatabaseNeedsUpdating();
        bool ExecuteUpdate();
        event UpdateProgressEventHandler UpgradeProgressEvent;
		String VersionFrom {get;}
		String VersionTo {get;}
        SqlConnection Connection { get; set; }
    }
    public delegate void UpdateProgressEventHandler(Object sender, UpdateProgressEventArgs e);
}
