using OverlayOS.Infrastructure.Data;

namespace OverlayOS.Tests;

/// <summary>
/// A new SQLite database file for one test, with its schema created by DataBootstrapper.
/// </summary>
internal sealed class TestDb
{
    public TestDb()
    {
        Path = System.IO.Path.Combine(TestFolders.NewFolder(), "test.db");
        Factory = new SqliteDbContextFactory(Path);
        new DataBootstrapper(Factory).Initialize();
    }

    public string Path { get; }

    public SqliteDbContextFactory Factory { get; }

    public AppDbContext NewContext() => Factory.Create();
}
