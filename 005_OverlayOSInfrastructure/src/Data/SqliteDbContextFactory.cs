/*
 * Builds SQLite-backed AppDbContext instances from one connection string fixed at construction;
 * each Create call returns a new context that the caller must dispose.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.IO;

namespace OverlayOS.Infrastructure.Data;

public class SqliteDbContextFactory
{
    private readonly string _connectionString;

    public SqliteDbContextFactory(string? databasePath = null)
    {
        // With no path given, the database file goes in an OverlayOS folder under the user's local
        // application data, and that folder is created first if missing.
        var path = databasePath ?? GetDefaultDatabasePath();
        // Allow read/write access and create the file if missing
        _connectionString = $"Data Source={path}";
    }

    public AppDbContext Create()
    {
        var optionsBuilder = new DbContextOptionsBuilder<AppDbContext>();
        optionsBuilder.UseSqlite(_connectionString);
        return new AppDbContext(optionsBuilder.Options);
    }

    private static string GetDefaultDatabasePath()
    {
        var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OverlayOS");
        Directory.CreateDirectory(baseDir);
        return Path.Combine(baseDir, "overlayos.db");
    }
}
