using Microsoft.EntityFrameworkCore;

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

        // Closed again, or EnsureDeleted below would leave this connection on the old file.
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

        // A single missing table triggers a full drop and rebuild, so every existing row in every
        // table is lost.
        Serilog.Log.Warning("Missing database tables detected: {Tables}. Recreating database schema", string.Join(", ", missingTables));

        // Delete and recreate database to ensure all tables exist
        context.Database.EnsureDeleted();
        context.Database.EnsureCreated();

        Serilog.Log.Information("Database recreated with all tables: {Tables}", string.Join(", ", model.GetEntityTypes().Where(e => !e.IsOwned()).Select(e => e.GetTableName()).Where(t => t != null)));
    }

}
