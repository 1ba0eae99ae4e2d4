/*
 * Tests the package installer, uninstaller and pending-deletion service end to end on real folders
 * and the database built by TestPackages. HTTP goes to a TestHandler that answers set URLs and
 * records each request. Keys come from TestPackages.NewKey. The community tools folder can already
 * hold other folders, which is why the manifest test compares folder counts and the recovery test
 * accepts more than one orphan.
 */
using OverlayOS.Application.Abstractions;
using OverlayOS.Domain.Entities;
using OverlayOS.Domain.ValueObjects;
using OverlayOS.Infrastructure.Packages;

namespace OverlayOS.Tests.Infrastructure;

public class PackageTests
{
    /// <summary>
    /// A community tool is expected to install into its tool key under CommunityToolsPath.
    /// </summary>
    private static string CommunityFolder(TestPackages services, string toolKey) =>
        Path.Combine(services.Installer.CommunityToolsPath, toolKey);

    [Fact]
    public async Task Install_puts_files_and_records_in_place_and_refuses_a_second_install()
    {
        var services = new TestPackages();
        var key = TestPackages.NewKey("clock");
        var packagePath = TestPackages.Write(TestPackages.Manifest($"com.test.{key}", key, "1.0.0"));
        // The first argument of each progress callback is collected, and the last report must be
        // 100.
        var progress = new List<int>();

        var result = await services.Installer.InstallAsync(packagePath, (p, _) => progress.Add(p));

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Equal(CommunityFolder(services, key), result.InstallPath);
        Assert.True(File.Exists(Path.Combine(result.InstallPath!, "manifest.json")));
        Assert.Equal(100, progress[^1]);
        // Install must write a ToolPackage row with source Community and an InstalledTool row
        // whose path is the install folder.
        var package = await services.Packages.GetByPackageIdAsync($"com.test.{key}");
        Assert.Equal(ToolSource.Community, package!.Source);
        var installed = await services.InstalledTools.GetByPackageIdAsync(package.Id);
        Assert.Equal(result.InstallPath, installed!.InstallPath);
        Assert.True(await services.Installer.IsInstalledAsync($"com.test.{key}"));

        // Installing the same package again must fail with "already installed" rather than
        // overwrite.
        var again = await services.Installer.InstallAsync(packagePath);
        Assert.False(again.IsSuccess);
        Assert.Contains("already installed", again.ErrorMessage);
    }

    [Fact]
    public async Task Install_refuses_a_package_without_manifest_and_leaves_nothing()
    {
        var services = new TestPackages();
        var before = Directory.Exists(services.Installer.CommunityToolsPath)
            ? Directory.GetDirectories(services.Installer.CommunityToolsPath).Length
            : 0;

        // Write(manifest: null) builds a package without manifest.json. The failure must leave the
        // folder count and both tables as they were.
        var result = await services.Installer.InstallAsync(TestPackages.Write(manifest: null));

        Assert.False(result.IsSuccess);
        Assert.Contains("manifest.json", result.ErrorMessage);
        Assert.Equal(before, Directory.Exists(services.Installer.CommunityToolsPath) ? Directory.GetDirectories(services.Installer.CommunityToolsPath).Length : 0);
        Assert.Empty(await services.Packages.GetAllAsync());
        Assert.Empty(await services.InstalledTools.GetAllAsync());
    }

    [Fact]
    public async Task Update_replaces_files_and_raises_versions_and_refuses_an_older_one()
    {
        var services = new TestPackages();
        var key = TestPackages.NewKey("notes");
        var installed = await services.Installer.InstallAsync(TestPackages.Write(TestPackages.Manifest($"com.test.{key}", key, "1.2.0")));
        var toolId = installed.InstalledTool!.Id;

        // 1.1.0 is below the installed 1.2.0 and must be refused. The last argument to Write
        // becomes tool.dll's content, which is how the replaced files are checked below.
        var older = await services.Installer.UpdateAsync(toolId, TestPackages.Write(TestPackages.Manifest($"com.test.{key}", key, "1.1.0"), "old"));
        Assert.False(older.IsSuccess);

        // 1.10.0 is above 1.2.0 because the parts compare as numbers. Both the InstalledTool and
        // ToolPackage rows must carry it afterwards.
        var update = await services.Installer.UpdateAsync(toolId, TestPackages.Write(TestPackages.Manifest($"com.test.{key}", key, "1.10.0"), "v2"));

        Assert.True(update.IsSuccess, update.ErrorMessage);
        Assert.Equal("v2", File.ReadAllText(Path.Combine(CommunityFolder(services, key), "tool.dll")));
        Assert.Equal("1.10.0", (await services.InstalledTools.GetByIdAsync(toolId))!.InstalledVersion.ToString());
        Assert.Equal("1.10.0", (await services.Packages.GetByPackageIdAsync($"com.test.{key}"))!.Version.ToString());
    }

    [Fact]
    public async Task Install_from_catalog_downloads_through_the_download_endpoint()
    {
        var key = TestPackages.NewKey("timer");
        var packagePath = TestPackages.Write(TestPackages.Manifest($"com.test.{key}", key, "2.0.0"));
        // The installer must POST to this endpoint, read downloadUrl from the JSON answer, then
        // GET that file.
        var endpoint = $"http://127.0.0.1:5080/v1/catalog/tools/com.test.{key}/download";
        var handler = new TestHandler()
            .On("POST", endpoint, () => TestHandler.Json("{\"downloadUrl\":\"http://127.0.0.1:5080/files/timer.overlayostool\"}"))
            .On("GET", "http://127.0.0.1:5080/files/timer.overlayostool", () => TestHandler.File(packagePath));
        var services = new TestPackages(handler);
        var entry = DataLayerTests.Entry($"com.test.{key}", "Timer", "2.0.0") ;

        var result = await services.Installer.InstallFromCatalogAsync(new ToolCatalogEntry(entry.Id, entry.PackageId, entry.DisplayName,
            entry.ShortDescription, entry.LatestVersion, endpoint, new ToolCatalogEntryOptions { Author = entry.Author, Category = entry.Category }));

        Assert.True(result.IsSuccess, result.ErrorMessage);
        // Exactly these two requests must be recorded, in this order, each as its method and URL.
        Assert.Equal([$"POST {endpoint}", "GET http://127.0.0.1:5080/files/timer.overlayostool"], handler.Requests);
        Assert.True(await services.Installer.IsInstalledAsync($"com.test.{key}"));
        // The downloaded package must be gone from the download folder after the install.
        Assert.False(File.Exists(Path.Combine(ToolPackageDownloader.DownloadDirectory, $"com.test.{key}.overlayostool")));
    }

    [Fact]
    public async Task Uninstall_counts_open_windows_moves_the_folder_and_allows_a_new_install()
    {
        var services = new TestPackages();
        var key = TestPackages.NewKey("clock");
        var packagePath = TestPackages.Write(TestPackages.Manifest($"com.test.{key}", key, "1.0.0"));
        var installed = await services.Installer.InstallAsync(packagePath);

        // A window written the way ToolWindowService writes it: a Tool row for the key, then the instance.
        var layout = new Layout(Guid.NewGuid(), "Default", isDefault: true);
        var tool = new Tool(Guid.NewGuid(), key, key, isInstalled: true);
        var window = new ToolInstance(Guid.NewGuid(), tool.Id, layout.Id, new ToolPosition(0, 0), new ToolSize(100, 100));
        services.Context.AddRange(layout, tool, window);
        await services.Context.SaveChangesAsync();
        // A window row counts as active until its ToolInstance is deleted, so the count goes from
        // 1 to 0.
        Assert.Equal(1, await services.Uninstaller.GetActiveInstanceCountAsync($"com.test.{key}"));
        await services.Instances.DeleteAsync(window.Id);
        await services.Context.SaveChangesAsync();
        Assert.Equal(0, await services.Uninstaller.GetActiveInstanceCountAsync($"com.test.{key}"));

        // Uninstall must remove the InstalledTool row and move the folder into pending-deletion,
        // under a name that starts with the key and a dash, rather than delete it at once.
        var result = await services.Uninstaller.UninstallAsync(installed.InstalledTool!.Id, new ToolUninstallOptions());

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.False(Directory.Exists(CommunityFolder(services, key)));
        var pendingRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OverlayOS", "pending-deletion");
        var moved = Assert.Single(Directory.GetDirectories(pendingRoot, key + "-*"));
        Assert.False(await services.Installer.IsInstalledAsync($"com.test.{key}"));
        Assert.Null(await services.InstalledTools.GetByIdAsync(installed.InstalledTool.Id));

        // The same package can be installed again while the old folder still waits for deletion.
        Assert.True((await services.Installer.InstallAsync(packagePath)).IsSuccess);

        // ProcessPendingDeletions then removes the moved folder.
        services.Pending.ProcessPendingDeletions();
        Assert.False(Directory.Exists(moved));
    }

    [Fact]
    public async Task Recovery_records_an_orphaned_folder_once_and_it_then_uninstalls_with_its_window_rows()
    {
        var services = new TestPackages();
        var key = TestPackages.NewKey("orphan");
        var folder = CommunityFolder(services, key);
        Directory.CreateDirectory(folder);
        // A folder holding a manifest but having no database row is what recovery picks up.
        File.WriteAllText(Path.Combine(folder, "manifest.json"), TestPackages.Manifest($"com.test.{key}", key, "1.0.0"));

        // The count may exceed one when other orphans sit in the shared folder. A second run must
        // find none, so each folder is recorded only once.
        Assert.True(await services.Installer.RecoverOrphanedToolsAsync() >= 1);
        Assert.Equal(0, await services.Installer.RecoverOrphanedToolsAsync());

        var recovered = await services.InstalledTools.GetByToolKeyAsync(key);
        Assert.Equal(folder, recovered!.InstallPath);
        // Recovered tools are recorded with source Local, not Community.
        Assert.Equal(ToolSource.Local, recovered.Source);

        // Uninstalled as the Marketplace does, with a window row left for the tool.
        var layout = new Layout(Guid.NewGuid(), "Default", isDefault: true);
        var tool = new Tool(Guid.NewGuid(), key, key, isInstalled: true);
        services.Context.AddRange(layout, tool, new ToolInstance(Guid.NewGuid(), tool.Id, layout.Id, new ToolPosition(0, 0), new ToolSize(100, 100)));
        await services.Context.SaveChangesAsync();
        // With RemoveInstancesImmediately set, the uninstall must succeed despite the window row
        // and leave no instance for the key.
        var options = new ToolUninstallOptions { RemoveInstancesImmediately = true, PreserveUserData = false };
        Assert.True((await services.Uninstaller.UninstallByPackageIdAsync($"com.test.{key}", options)).IsSuccess);
        Assert.False(Directory.Exists(folder));
        Assert.Null(await services.InstalledTools.GetByToolKeyAsync(key));
        Assert.Empty(await services.Instances.GetByToolKeyAsync(key));
    }
}
