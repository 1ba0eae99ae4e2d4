using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;

namespace OverlayOS.Infrastructure.Data;

/// <summary>
/// Opens the SQLite database at startup and makes sure every non-owned entity in the model has a
/// table before any data is read.
/// </summary>
public class DataBootstrapper
{
    private readonly SqliteDbContextFactory _factory;

    public DataBootstrapper(SqliteDbContextFactory factory)
    {
        _factory = factory;
    }

    public void Initialize()
    {
        try
        {
            using var context = _factory.Create();

            // Critical: Ensure database and all tables are created before accessing data
            context.Database.EnsureCreated();

            // If database already exists, EnsureCreated may not create missing tables
            // Explicitly check and create any missing tables
            EnsureMissingTablesCreated(context);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to initialize database during application startup");
            // Any failure here is logged and rethrown, so startup stops instead of running against
            // a partial schema.
            throw new InvalidOperationException("Database initialization failed. See inner exception for details.", ex);
        }
    }

    /// <summary>
    /// Checks for missing tables and creates them if needed.
    /// This handles the case where the database exists but is missing some tables.
    /// </summary>
    private static void EnsureMissingTablesCreated(AppDbContext context)
    {
        // Get list of existing tables using ADO.NET directly
        HashSet<string> existingTables = new(StringComparer.OrdinalIgnoreCase);
        // Reads table names straight from sqlite_master because EnsureCreated does nothing when
        // the file already exists, even if tables are missing.
        using (var command = context.Database.GetDbConnection().CreateCommand())
        {
            // The connection must be open before ExecuteReader; EF does not open it for a raw
            // command.
            context.Database.OpenConnection();
            command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%';";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Matching ignores case, since SQLite treats table names without regard to case.
                existingTables.Add(reader.GetString(0));
            }
        }

        // Closed again; the commands below open and close the connection themselves.
        context.Database.CloseConnection();

        // Get the model to see what tables should exist
        var model = context.Model;
        List<string> missingTables = new List<string>();

        foreach (var entityType in model.GetEntityTypes())
        {
            // Skip owned entity types (like ValueObjects)
            if (entityType.IsOwned())
            {
                continue;
            }

            var tableName = entityType.GetTableName();
            // Entities with no table mapping return null and are not counted as missing.
            if (tableName != null && !existingTables.Contains(tableName))
            {
                missingTables.Add(tableName);
            }
        }

        if (missingTables.Count == 0)
        {
            Serilog.Log.Debug("All database tables exist");
            return;
        }

        // Only the missing tables and their indexes are created, so the rows in every other table
        // stay.
        Serilog.Log.Warning("Missing database tables detected: {Tables}. Creating them", string.Join(", ", missingTables));

        // The same operations EnsureCreated runs for a new database, kept to the missing tables.
        var designModel = context.GetService<IDesignTimeModel>().Model;
        var operations = context.GetService<IMigrationsModelDiffer>()
            .GetDifferences(null, designModel.GetRelationalModel())
            .Where(op => (op is CreateTableOperation table && missingTables.Contains(table.Name))
                || (op is CreateIndexOperation index && missingTables.Contains(index.Table)))
            .ToList();
        var commands = context.GetService<IMigrationsSqlGenerator>().Generate(operations, designModel);
        context.GetService<IMigrationCommandExecutor>().ExecuteNonQuery(commands, context.GetService<IRelationalConnection>());

        Serilog.Log.Information("Database tables created: {Tables}", string.Join(", ", missingTables));
    }

}
