using System.Net.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Minio;
using OverlayOS.Application.Abstractions;
using OverlayOS.Application.Services;
using OverlayOS.Configuration;
using OverlayOS.Domain.ValueObjects;
using OverlayOS.Infrastructure.Caching;
using OverlayOS.Infrastructure.Common;
using OverlayOS.Infrastructure.Data;
using OverlayOS.Infrastructure.Packages;
using OverlayOS.Infrastructure.Repositories;
using OverlayOS.Infrastructure.Resilience;
using OverlayOS.Infrastructure.Security;
using OverlayOS.Infrastructure.Storage;
using OverlayOS.Infrastructure.Updates;
using OverlayOS.Infrastructure.Sync;
using OverlayOS.Infrastructure.Workshop;
using OverlayOS.Logging;
using OverlayOS.Observability;
using OverlayOS.Services;
using OverlayOS.ViewModels;
using Serilog;

namespace OverlayOS;

/// <summary>
/// Process-wide registry whose services are built on first access and then shared. Each Lazy uses
/// the default thread-safe mode, so concurrent first reads build a service once. If a factory
/// throws, that Lazy caches the exception and rethrows it on every later read.
/// </summary>
public sealed class ServiceLocator : IDisposable
{
    private static ServiceLocator? _instance;

    private readonly Lazy<AppDbContext> _dbContext;
    private readonly Lazy<UnitOfWork> _unitOfWork;
    private readonly Lazy<IToolRepository> _toolRepository;
    private readonly Lazy<IToolInstanceRepository> _toolInstanceRepository;
    private readonly Lazy<IToolPackageRepository> _toolPackageRepository;
    private readonly Lazy<IInstalledToolRepository> _installedToolRepository;
    private readonly Lazy<IToolCatalogRepository> _toolCatalogRepository;
    private readonly Lazy<ILayoutRepository> _layoutRepository;
    private readonly Lazy<ISyncQueue> _syncQueue;
    private readonly Lazy<ISecureStorage> _secureStorage;
    private readonly Lazy<ICredentialManager> _credentialManager;
    private readonly Lazy<ConnectivityService> _connectivityService;
    private readonly Lazy<IHealthService> _healthService;
    private readonly Lazy<IToolPackageLoader> _toolPackageLoader;
    private readonly Lazy<IToolPackageValidator> _toolPackageValidator;
    private readonly Lazy<IToolPackageInstaller> _toolPackageInstaller;
    private readonly Lazy<IToolPackageUninstaller> _toolPackageUninstaller;
    private readonly Lazy<IPendingDeletionService> _pendingDeletionService;
    private readonly Lazy<IWorkshopSyncService> _workshopSyncService;
    private readonly Lazy<IPackageSignatureService> _packageSignatureService;
    private readonly Lazy<IPermissionConsentService> _permissionConsentService;
    private readonly Lazy<ICacheService> _cacheService;
    private readonly Lazy<IDateTimeProvider> _dateTimeProvider;
    private readonly Lazy<IFileSystem> _fileSystem;
    private readonly Lazy<CircuitBreaker> _circuitBreaker;
    private readonly Lazy<IAssetStorageService> _assetStorageService;
    private readonly MinioStorageOptions _minioOptions;
    private readonly Lazy<IAppUpdateService> _appUpdateService;
    // The clients the factories below create, released in Dispose.
    private HttpClient? _downloadHttpClient;
    private HttpClient? _workshopHttpClient;
    private HttpClient? _updateHttpClient;
    private IMinioClient? _storageClient;
    private bool _disposed;

    private static readonly object Lock = new object();

    /// <summary>
    /// Gets the singleton instance of the ServiceLocator.
    /// </summary>
    public static ServiceLocator Instance
    {
        get
        {
            // This check outside the lock skips locking once the instance exists. The second check
            // inside the lock stops two racing threads from each building a locator.
            if (_instance == null)
            {
                lock (Lock)
                {
                    _instance ??= new ServiceLocator();
                }
            }

            return _instance;
        }
    }

    private ServiceLocator()
    {
        // Every factory below reads settings from this captured object when its service is first
        // built. A different AppConfig.Current only takes effect after Reset.
        AppConfig config = AppConfig.Current;

        _dbContext = new Lazy<AppDbContext>(() =>
        {
            try
            {
                // All repositories and the unit of work receive this one context, so they share
                // change tracking and a single SaveChanges scope. EF Core contexts do not support
                // overlapping operations, so callers must not run queries on these repositories
                // concurrently.
                AppDbContext context = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlite(config.ConnectionString).Options);
                // EnsureCreated builds the schema only when the database does not exist. An
                // existing file is left as it is and no migrations are applied.
                context.Database.EnsureCreated();
                Log.Information("Database initialized at {DbPath}", config.DatabasePath);
                return context;
            }
            catch (Exception ex)
            {
                // The exception is rethrown after logging. Because Lazy caches it, every later
                // DbContext read, and every repository built from it, fails the same way.
                Log.Fatal(ex, "Failed to initialize database");
                throw;
            }
        });

        _unitOfWork = new Lazy<UnitOfWork>(() =>
        {
            return new UnitOfWork(DbContext);
        });

        _toolRepository = new Lazy<IToolRepository>(() =>
        {
            return new ToolRepository(DbContext);
        });

        _toolInstanceRepository = new Lazy<IToolInstanceRepository>(() =>
        {
            return new ToolInstanceRepository(DbContext);
        });

        _toolPackageRepository = new Lazy<IToolPackageRepository>(() =>
        {
            return new ToolPackageRepository(DbContext);
        });

        _installedToolRepository = new Lazy<IInstalledToolRepository>(() =>
        {
            return new InstalledToolRepository(DbContext);
        });

        _toolCatalogRepository = new Lazy<IToolCatalogRepository>(() =>
        {
            return new ToolCatalogRepository(DbContext);
        });

        _layoutRepository = new Lazy<ILayoutRepository>(() =>
        {
            return new LayoutRepository(DbContext);
        });

        _syncQueue = new Lazy<ISyncQueue>(() =>
        {
            return new SyncQueueRepository(DbContext);
        });

        _secureStorage = new Lazy<ISecureStorage>(() =>
        {
            return new SecureStorageService();
        });

        _credentialManager = new Lazy<ICredentialManager>(() =>
        {
            return new CredentialManagerService();
        });

        _connectivityService = new Lazy<ConnectivityService>(() =>
        {
            return new ConnectivityService();
        });

        _healthService = new Lazy<IHealthService>(() =>
        {
            return new HealthService();
        });

        _toolPackageLoader = new Lazy<IToolPackageLoader>(() =>
        {
            return new ToolPackageLoader(new SerilogLoggerAdapter<ToolPackageLoader>());
        });

        _toolPackageValidator = new Lazy<IToolPackageValidator>(() =>
        {
            return new ToolPackageValidator(new SerilogLoggerAdapter<ToolPackageValidator>());
        });

        // Reading ToolPackageInstaller also forces the loader, validator, both repositories and
        // the unit of work, and with them the database. The recovery service is created only here,
        // for the installer's use.
        _toolPackageInstaller = new Lazy<IToolPackageInstaller>(() =>
        {
            var downloader = new ToolPackageDownloader(new SerilogLoggerAdapter<ToolPackageDownloader>(), _downloadHttpClient = new HttpClient());
            var recoveryService = new OrphanedToolRecoveryService(
                ToolPackageRepository,
                InstalledToolRepository,
                new SerilogLoggerAdapter<OrphanedToolRecoveryService>());
            // The installer gets the same UnitOfWork and repository instances that are exposed as
            // properties. Its writes therefore share the context with every other caller.
            return new ToolPackageInstaller(
                ToolPackageLoader,
                ToolPackageValidator,
                ToolPackageRepository,
                InstalledToolRepository,
                UnitOfWork,
                downloader,
                recoveryService,
                new SerilogLoggerAdapter<ToolPackageInstaller>());
        });

        _pendingDeletionService = new Lazy<IPendingDeletionService>(() =>
        {
            return new PendingDeletionService(new SerilogLoggerAdapter<PendingDeletionService>());
        });

        // Uninstall hands files it cannot remove to PendingDeletionService, which is built here if
        // nothing has read it yet.
        _toolPackageUninstaller = new Lazy<IToolPackageUninstaller>(() =>
        {
            return new ToolPackageUninstaller(
                ToolPackageRepository,
                InstalledToolRepository,
                ToolInstanceRepository,
                UnitOfWork,
                PendingDeletionService,
                new SerilogLoggerAdapter<ToolPackageUninstaller>());
        });

        _workshopSyncService = new Lazy<IWorkshopSyncService>(() =>
        {
            // The same WorkshopTimeoutSeconds value sets both the HttpClient timeout and the
            // options Timeout. For example, 30 gives 30 seconds to each. One client is created per
            // locator and reused for all catalog syncs.
            var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(config.WorkshopTimeoutSeconds) };
            _workshopHttpClient = httpClient;
            return new WorkshopSyncService(
                ToolCatalogRepository,
                InstalledToolRepository,
                ToolPackageRepository,
                ToolPackageInstaller,
                httpClient,
                new SerilogLoggerAdapter<WorkshopSyncService>(),
                new StoreSyncOptions
                {
                    // On only when appsettings.json and the Settings page both allow it.
                    EnableSync = config.EnableSync && SettingsViewModel.Instance.EnableSync,
                    CatalogApiUrl = config.WorkshopApiUrl,
                    Timeout = TimeSpan.FromSeconds(config.WorkshopTimeoutSeconds)
                });
        });

        _packageSignatureService = new Lazy<IPackageSignatureService>(() =>
        {
            return new PackageSignatureService(new SerilogLoggerAdapter<PackageSignatureService>());
        });

        _permissionConsentService = new Lazy<IPermissionConsentService>(() =>
        {
            return new PermissionConsentService(
                new SerilogLoggerAdapter<PermissionConsentService>(),
                PermissionConsentDialogService.ShowDialogAsync);
        });

        _cacheService = new Lazy<ICacheService>(() =>
        {
            return new MemoryCacheService(1000, null);
        });

        _dateTimeProvider = new Lazy<IDateTimeProvider>(() =>
        {
            return SystemDateTimeProvider.Instance;
        });

        _fileSystem = new Lazy<IFileSystem>(() =>
        {
            return PhysicalFileSystem.Instance;
        });

        _circuitBreaker = new Lazy<CircuitBreaker>(() =>
        {
            return new CircuitBreaker(5, TimeSpan.FromSeconds(30));
        });

        // Options are built eagerly, not lazily, so MinioStorageOptions can be read without
        // creating a storage client. PublicEndpoint and the bucket names reach the storage service
        // only through these options, not through the client.
        _minioOptions = new MinioStorageOptions
        {
            Endpoint = config.StorageEndpoint,
            PublicEndpoint = config.StoragePublicEndpoint,
            AccessKey = config.StorageAccessKey,
            SecretKey = config.StorageSecretKey,
            UseSSL = config.StorageUseSSL,
            PreviewsBucket = config.PreviewsBucket,
            PackagesBucket = config.PackagesBucket,
        };

        _assetStorageService = new Lazy<IAssetStorageService>(() =>
        {
            // The client is created only on first AssetStorageService access, so bad storage
            // settings surface there, not at startup.
            var client = new MinioClient()
                .WithEndpoint(_minioOptions.Endpoint)
                .WithCredentials(_minioOptions.AccessKey, _minioOptions.SecretKey)
                .WithSSL(_minioOptions.UseSSL)
                .Build();
            _storageClient = client;
            return new MinioAssetStorageService(client, _minioOptions, new SerilogLoggerAdapter<MinioAssetStorageService>());
        });

        _appUpdateService = new Lazy<IAppUpdateService>(() =>
        {
            // This timeout is fixed at 15 seconds and does not come from configuration.
            var httpClient = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            _updateHttpClient = httpClient;
            return new AppUpdateService(
                httpClient,
                new SerilogLoggerAdapter<AppUpdateService>(),
                new AppUpdateOptions
                {
                    UpdateCheckUrl = config.UpdateCheckUrl,
                    DownloadPageUrl = config.DownloadPageUrl,
                    Enabled = config.EnableAutoUpdateCheck && SettingsViewModel.Instance.AutoCheckUpdates,
                });
        });
    }

    /// <summary>
    /// Service for navigating between views in the application.
    /// </summary>
    public static INavigationService? NavigationService { get; set; }

    /// <summary>
    /// Service for showing tool settings dialogs.
    /// </summary>
    public static IToolSettingsService? ToolSettingsService { get; set; }

    /// <summary>
    /// Service for managing tool windows.
    /// </summary>
    public static IToolWindowService? ToolWindowService { get; set; }

    /// <summary>
    /// Registers the navigation service for use by ViewModels.
    /// </summary>
    /// <param name="navigationService">The navigation service to register.</param>
    public static void RegisterNavigationService(INavigationService navigationService)
    {
        NavigationService = navigationService;
    }

    /// <summary>
    /// Registers the tool settings service for showing tool settings dialogs.
    /// </summary>
    /// <param name="settingsService">The tool settings service to register.</param>
    public static void RegisterToolSettingsService(IToolSettingsService settingsService)
    {
        ToolSettingsService = settingsService;
    }

    /// <summary>
    /// Registers the tool window service for managing tool windows.
    /// </summary>
    /// <param name="toolWindowService">The tool window service to register.</param>
    public static void RegisterToolWindowService(IToolWindowService toolWindowService)
    {
        ToolWindowService = toolWindowService;
    }

    /// <summary>
    /// Sets a dispatcher delegate that routes actions to the shell host.
    /// </summary>
    /// <param name="dispatcher">Delegate that executes an action on the shell host.</param>
    public static void RegisterShellDispatcher(Action<Action> dispatcher)
    {
        // Static, like the three UI services above. Reset does not clear it, so a registration
        // outlives the instance.
        _shellDispatcher = dispatcher;
    }

    /// <summary>
    /// Executes the specified action on the shell host thread.
    /// If no shell dispatcher has been registered,
    /// falls back to invoking the action directly on the current thread.
    /// </summary>
    /// <param name="action">Action to execute.</param>
    public static void ExecuteOnShell(Action action)
    {
        // With no dispatcher registered, the action runs synchronously on the calling thread. With
        // one, whether the call blocks depends on the registered delegate.
        if (_shellDispatcher != null)
        {
            _shellDispatcher(action);
        }
        else
        {
            action();
        }
    }

    private static Action<Action>? _shellDispatcher;

    /// <summary>
    /// Gets the database context.
    /// </summary>
    public AppDbContext DbContext => _dbContext.Value;

    /// <summary>
    /// Gets the unit of work for transaction management.
    /// </summary>
    public IUnitOfWork UnitOfWork => _unitOfWork.Value;

    /// <summary>
    /// Gets the tool repository.
    /// </summary>
    public IToolRepository ToolRepository => _toolRepository.Value;

    /// <summary>
    /// Gets the tool instance repository.
    /// </summary>
    public IToolInstanceRepository ToolInstanceRepository => _toolInstanceRepository.Value;

    /// <summary>
    /// Gets the tool package repository.
    /// </summary>
    public IToolPackageRepository ToolPackageRepository => _toolPackageRepository.Value;

    /// <summary>
    /// Gets the installed tool repository.
    /// </summary>
    public IInstalledToolRepository InstalledToolRepository => _installedToolRepository.Value;

    /// <summary>
    /// Gets the tool catalog repository.
    /// </summary>
    public IToolCatalogRepository ToolCatalogRepository => _toolCatalogRepository.Value;

    /// <summary>
    /// Gets the layout repository.
    /// </summary>
    public ILayoutRepository LayoutRepository => _layoutRepository.Value;

    /// <summary>
    /// Gets the tool package loader.
    /// </summary>
    public IToolPackageLoader ToolPackageLoader => _toolPackageLoader.Value;

    /// <summary>
    /// Gets the tool package validator.
    /// </summary>
    public IToolPackageValidator ToolPackageValidator => _toolPackageValidator.Value;

    /// <summary>
    /// Gets the tool package installer.
    /// </summary>
    public IToolPackageInstaller ToolPackageInstaller => _toolPackageInstaller.Value;

    /// <summary>
    /// Gets the tool package uninstaller.
    /// </summary>
    public IToolPackageUninstaller ToolPackageUninstaller => _toolPackageUninstaller.Value;

    /// <summary>
    /// Gets the pending deletion service for handling files in use during uninstall.
    /// </summary>
    public IPendingDeletionService PendingDeletionService => _pendingDeletionService.Value;

    /// <summary>
    /// Gets the workshop sync service.
    /// </summary>
    public IWorkshopSyncService WorkshopSyncService => _workshopSyncService.Value;

    /// <summary>
    /// Gets the sync queue for offline persistence.
    /// </summary>
    public ISyncQueue SyncQueue => _syncQueue.Value;

    /// <summary>
    /// Gets the secure storage service.
    /// </summary>
    public ISecureStorage SecureStorage => _secureStorage.Value;

    /// <summary>
    /// Gets the credential manager.
    /// </summary>
    public ICredentialManager CredentialManager => _credentialManager.Value;

    /// <summary>
    /// Gets the package signature service.
    /// </summary>
    public IPackageSignatureService PackageSignatureService => _packageSignatureService.Value;

    /// <summary>
    /// Gets the permission consent service.
    /// </summary>
    public IPermissionConsentService PermissionConsentService => _permissionConsentService.Value;

    /// <summary>
    /// Gets the network connectivity monitoring service.
    /// </summary>
    public ConnectivityService ConnectivityService => _connectivityService.Value;

    /// <summary>
    /// Gets the application health monitoring service.
    /// </summary>
    public IHealthService HealthService => _healthService.Value;

    /// <summary>
    /// Gets the memory cache service.
    /// </summary>
    public ICacheService CacheService => _cacheService.Value;

    /// <summary>
    /// Gets the date/time provider for testability.
    /// </summary>
    public IDateTimeProvider DateTimeProvider => _dateTimeProvider.Value;

    /// <summary>
    /// Gets the file system abstraction for testability.
    /// </summary>
    public IFileSystem FileSystem => _fileSystem.Value;

    /// <summary>
    /// Gets the circuit breaker.
    /// </summary>
    public CircuitBreaker CircuitBreaker => _circuitBreaker.Value;

    /// <summary>
    /// Gets the MinIO asset storage service.
    /// </summary>
    public IAssetStorageService AssetStorageService => _assetStorageService.Value;

    /// <summary>
    /// Gets the MinIO storage options (bucket names, public endpoint).
    /// </summary>
    public MinioStorageOptions MinioStorageOptions => _minioOptions;

    /// <summary>
    /// Gets the application update service.
    /// </summary>
    public IAppUpdateService AppUpdateService => _appUpdateService.Value;

    /// <summary>
    /// Attempts to recover orphaned tools from disk and loads installed tool packages.
    /// </summary>
    /// <returns>A task representing the asynchronous operation.</returns>
    public async Task LoadInstalledToolsAsync()
    {
        // This method never throws. Every failure is logged and swallowed, so startup goes on even
        // with no packages loaded.
        try
        {
            Log.Information("Loading installed tool packages...");

            // First, attempt to recover any orphaned tools from disk
            try
            {
                // Recovery runs before the query so that packages it restores are included in the
                // count below. This first call also builds the installer and the database.
                int recoveredCount = await ToolPackageInstaller.RecoverOrphanedToolsAsync()
                    .ConfigureAwait(false);

                if (recoveredCount > 0)
                {
                    Log.Information("Recovered {Count} orphaned tool(s) from disk", recoveredCount);
                }
            }
            catch (Exception recoveryEx)
            {
                // This is caught on its own so that a recovery failure still lets the existing
                // records load.
                Log.Warning(recoveryEx, "Failed to recover orphaned tools - continuing with existing database records");
            }

            // ConfigureAwait(false) lets this continuation run off the UI thread, so nothing after
            // an await here may touch WPF objects.
            var packages = await ToolPackageRepository.GetAllAsync()
                .ConfigureAwait(false);

            Log.Information("Loaded {Count} installed tool packages", packages.Count);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load installed tool packages");
        }
    }

    /// <summary>
    /// The next Instance read builds a fresh locator from AppConfig.Current. The static UI services
    /// and the shell dispatcher remain registered.
    /// </summary>
    internal static void Reset()
    {
        lock (Lock)
        {
            _instance?.Dispose();
            _instance = null;
        }
    }

    /// <summary>
    /// Disposes of all services, including the database context.
    /// </summary>
    public void Dispose()
    {
        // A second call returns here. _disposed is set only at the end, so if a Dispose below
        // throws, the next call retries.
        if (_disposed)
        {
            return;
        }

        // IsValueCreated is checked so that disposing never builds a service just to tear it down.
        // Reading Value here would open and create the database.
        if (_connectivityService.IsValueCreated)
            _connectivityService.Value.Dispose();

        // If the context factory threw, IsValueCreated stays false and there is no context to
        // dispose.
        if (_dbContext.IsValueCreated)
            _dbContext.Value.Dispose();

        _downloadHttpClient?.Dispose();
        _workshopHttpClient?.Dispose();
        _updateHttpClient?.Dispose();
        _storageClient?.Dispose();

        _disposed = true;
    }
}
