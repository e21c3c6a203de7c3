/*
 * Checks how each database object type decides through IsValid whether its step must still run:
 * true means the object is missing or differs and must be made, and false means the catalog
 * already matches. The constructor builds a new database holding a keyed table, a table with no
 * key, a table keyed on another column, a table with only a unique constraint, a view, a foreign
 * key, a procedure and a role that has SELECT. It then opens one connection and one transaction,
 * which every object in a test shares. Anything Execute makes lives only inside that transaction,
 * and Dispose rolls it back.
 */
using System;
using System.Data.SqlClient;
using DatabaseUpdater.DatabaseObjects;
using Xunit;

namespace DatabaseUpdater.Tests
{
    /// <summary>The IsValid decisions of each database object against catalog states made here, inside a transaction as a step runs them.</summary>
    public class DatabaseObjectTests : IDisposable
    {
        /// <summary>
        /// Every object in a test is built on this connection and passed the transaction below, so
        /// their catalog reads all see the same state.
        /// </summary>
        readonly SqlConnection connection;
        readonly SqlTransaction transaction;

        public DatabaseObjectTests()
        {
            // Server.NewDatabase adds a random suffix, so each test instance works in its own
            // database.
            string name = Server.NewDatabase("Objects");
            Server.Scalar(name, "CREATE TABLE Plate (ID int IDENTITY(1,1) NOT NULL, Code nvarchar(20) NULL, Amount int NULL, CONSTRAINT PK_Plate PRIMARY KEY (ID))");
            Server.Scalar(name, "CREATE TABLE Bare (Name nvarchar(10) NULL)");
            Server.Scalar(name, "CREATE TABLE Well (WellID int NOT NULL, ID int NULL, CONSTRAINT PK_Well PRIMARY KEY (WellID))");
            Server.Scalar(name, "CREATE TABLE Tray (Code nvarchar(10) NOT NULL, CONSTRAINT UQ_Tray UNIQUE (Code))");
            Server.Scalar(name, "CREATE VIEW PlateView AS SELECT ID FROM Plate");
            Server.Scalar(name, "ALTER TABLE Bare ADD CONSTRAINT FK_Bare_Plate FOREIGN KEY (Name) REFERENCES Plate (Code)");
            Server.Scalar(name, "CREATE PROCEDURE Plate_Get AS SELECT * FROM Plate");
            // The role gets SELECT on Plate only, so INSERT on Plate and every right on Bare start
            // out missing.
            Server.Scalar(name, "EXEC sp_addrole 'reader'");
            Server.Scalar(name, "GRANT SELECT ON Plate TO reader");
            connection = new SqlConnection(Server.ConnectionString(name));
            connection.Open();
            // Catalog reads made by IsValid inside this transaction see what earlier Execute calls
            // changed, while the committed database keeps the constructor's state.
            transaction = connection.BeginTransaction("TEST");
        }

        public void Dispose()
        {
            // Undoes the keys, procedure text and grants the tests add; the database itself is
            // left in place.
            transaction.Rollback();
            connection.Close();
        }

        [Fact]
        public void TablesViewsAndForeignKeysAreMadeOnlyWhenMissing()
        {
            // For tables, views and foreign keys only existence decides: a present name gives
            // false and an absent one gives true.
            Assert.False(new Table(connection, "Plate").IsValid(transaction));
            Assert.True(new Table(connection, "Missing").IsValid(transaction));
            Assert.False(new View(connection, "PlateView").IsValid(transaction));
            Assert.True(new View(connection, "MissingView").IsValid(transaction));
            Assert.False(new ForeignKey(connection, "FK_Bare_Plate").IsValid(transaction));
            Assert.True(new ForeignKey(connection, "FK_Missing").IsValid(transaction));
        }

        [Fact]
        public void PrimaryKeyIsMadeWhenMissingOrNotCoveringItsColumns()
        {
            // PK_Plate covers exactly ID, so no key is needed.
            Assert.False(new PrimaryKey(connection, "Plate", new[] { "ID" }).IsValid(transaction));
            PrimaryKey moved = new PrimaryKey(connection, "Plate", new[] { "Code" });
            // Code is not in Plate's existing key, so the same table still asks for a key on Code.
            Assert.True(moved.IsValid(transaction));
            moved.SetQuery("ALTER TABLE Plate ADD CONSTRAINT PK_Plate_Code PRIMARY KEY (Code)");
            Assert.True(moved.Execute(transaction));
            Assert.False(new PrimaryKey(connection, "Plate", new[] { "Code" }).IsValid(transaction));
            // Bare has no key at all, Missing has no table, Well's key is on WellID rather than
            // ID, and Tray has only a unique constraint on Code; each of these counts as a key
            // still to be made.
            Assert.True(new PrimaryKey(connection, "Bare", new[] { "Name" }).IsValid(transaction));
            Assert.True(new PrimaryKey(connection, "Missing", new[] { "ID" }).IsValid(transaction));
            Assert.True(new PrimaryKey(connection, "Well", new[] { "ID" }).IsValid(transaction));
            Assert.True(new PrimaryKey(connection, "Tray", new[] { "Code" }).IsValid(transaction));
        }

        [Fact]
        public void StoredProcedureIsRemadeWhenItsTextDiffers()
        {
            // The text matches the procedure made in the constructor exactly, so nothing needs
            // redoing.
            StoredProcedure same = new StoredProcedure(connection, "Plate_Get");
            same.SetQuery("CREATE PROCEDURE Plate_Get AS SELECT * FROM Plate");
            Assert.False(same.IsValid(transaction));
            StoredProcedure changed = new StoredProcedure(connection, "Plate_Get");
            changed.SetQuery("CREATE PROCEDURE Plate_Get AS SELECT ID FROM Plate");
            // The body differs (ID instead of *), so it is to be remade; after Execute the stored
            // text equals the query, and the same object then reports false.
            Assert.True(changed.IsValid(transaction));
            Assert.True(changed.Execute(transaction));
            Assert.False(changed.IsValid(transaction));
            StoredProcedure missing = new StoredProcedure(connection, "Missing_Get");
            missing.SetQuery("CREATE PROCEDURE Missing_Get AS SELECT 1");
            // An absent procedure counts as one to create.
            Assert.True(missing.IsValid(transaction));
        }

        [Fact]
        public void ColumnIsChangedAsItsUpdateTypeAsks()
        {
            // The asserts pin down how the last argument works. With 0, an existing column is left
            // alone even when int differs from bigint. With 1, a type change from int to bigint is
            // made, but growing nvarchar from 20 to 50 is not. With 2, the length growth is made,
            // but the matching int column is left alone.
            Assert.True(new Column(connection, "Missing", "Plate", "10", "int", 0).IsValid(transaction));
            Assert.False(new Column(connection, "Amount", "Plate", "10", "int", 2).IsValid(transaction));
            Assert.False(new Column(connection, "Amount", "Plate", "19", "bigint", 0).IsValid(transaction));
            Assert.True(new Column(connection, "Amount", "Plate", "19", "bigint", 1).IsValid(transaction));
            Assert.False(new Column(connection, "Code", "Plate", "50", "nvarchar", 1).IsValid(transaction));
            Assert.True(new Column(connection, "Code", "Plate", "50", "nvarchar", 2).IsValid(transaction));
        }

        [Fact]
        public void PermissionIsGrantedWhenTheRoleLacksIt()
        {
            // The grant stored as SELECT matches "select" in lower case, so the permission name is
            // compared without regard to case.
            Assert.False(new Permission(connection, "Plate", "reader", "select").IsValid(transaction));
            Permission insert = new Permission(connection, "Plate", "reader", "INSERT");
            // INSERT is not yet granted; after the GRANT runs in the transaction, the same check
            // returns false.
            Assert.True(insert.IsValid(transaction));
            insert.SetQuery("GRANT INSERT ON Plate TO reader");
            Assert.True(insert.Execute(transaction));
            Assert.False(insert.IsValid(transaction));
            // The role's rights on Plate do not count for Bare.
            Assert.True(new Permission(connection, "Bare", "reader", "SELECT").IsValid(transaction));
        }
    }
}
