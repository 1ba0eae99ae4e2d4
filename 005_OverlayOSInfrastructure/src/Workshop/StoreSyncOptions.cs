/*
 * Holds catalog sync settings, defaulting to enabled, a 15-minute minimum interval between syncs
 * and a 30-second timeout.
 */
using System;

namespace OverlayOS.Infrastructure.Workshop;

public class StoreSyncOptions
{
    public bool EnableSync { get; set; } = true;
    public string CatalogApiUrl { get; set; } = "https://api.catalog.example/v1/catalog";
    public TimeSpan MinSyncInterval { get; set; } = TimeSpan.FromMinutes(15);
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
}
