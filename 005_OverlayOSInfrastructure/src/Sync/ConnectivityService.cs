/*
 * Tracks whether the machine has a usable network interface. The value is read once at
 * construction and refreshed whenever the operating system reports an availability change, and
 * ConnectivityChanged fires only when the value flips. CheckConnectivityAsync adds an on-demand
 * deeper check by pinging the gateways of the same kind of interfaces. Dispose removes the static
 * NetworkChange subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace OverlayOS.Infrastructure.Sync;

public sealed class ConnectivityService : IDisposable
{
    private bool _isOnline;
    private readonly object _lock = new();

    public event EventHandler<bool>? ConnectivityChanged;

    public bool IsOnline
    {
        get { lock (_lock) return _isOnline; }
        private set
        {
            // The compare and store happen under the lock, but the event is raised after the lock
            // is released; setting the same value twice raises nothing.
            var changed = false;
            lock (_lock)
            {
                changed = _isOnline != value;
                _isOnline = value;
            }
            if (changed)
            {
                ConnectivityChanged?.Invoke(this, value);
            }
        }
    }

    public ConnectivityService()
    {
        // The initial value is written straight to the field, so no ConnectivityChanged event
        // fires during construction.
        _isOnline = CheckNetworkAvailability();

        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        // Both checks must agree: an availability report of true still counts as offline if no
        // qualifying interface is up.
        IsOnline = e.IsAvailable && CheckNetworkAvailability();
    }

    private static bool CheckNetworkAvailability()
    {
        try
        {
            // Online means any interface that is up and is neither loopback nor tunnel, so a
            // machine whose only up interfaces are of those two types counts as offline.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Any(ni => (ni.OperationalStatus == OperationalStatus.Up)
                    && (ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    && (ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel));
        }
        catch
        {
            // Assume online if we can't check
            return true;
        }
    }

    /// <summary>
    /// Performs a deeper connectivity check by pinging the local gateway/DNS.
    /// </summary>
    public async Task<bool> CheckConnectivityAsync(CancellationToken cancellationToken = default)
    {
        if (!IsOnline)
        {
            return false;
        }

        try
        {
            // The gateway query is lazy, so errors from enumerating interfaces surface inside this
            // try and yield false.
            var gateways = GetGatewayAddresses();
            foreach (var gateway in gateways)
            {
                // Pings run one after another and don't take the token, so a cancel is noticed
                // only between gateways; two silent gateways take about 6 s.
                cancellationToken.ThrowIfCancellationRequested();
                if (await TryPingAsync(gateway))
                {
                    return true;
                }
            }
            // No gateway answering, or no gateways at all, means offline.
            return false;
        }
        // A cancel is passed on to the caller, not reported as offline.
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    private static IEnumerable<IPAddress> GetGatewayAddresses()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(ni => (ni.OperationalStatus == OperationalStatus.Up)
                && (ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                && (ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel))
            .SelectMany(ni => ni.GetIPProperties().GatewayAddresses)
            .Select(gateway => gateway.Address)
            .Where(address => address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                || address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            .Distinct();
    }

    private static async Task<bool> TryPingAsync(IPAddress address)
    {
        try
        {
            using var ping = new Ping();
            // 3000 is the timeout in milliseconds; any status other than Success, and any
            // exception, counts as unreachable.
            var reply = await ping.SendPingAsync(address, 3000);
            return reply.Status == IPStatus.Success;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        // NetworkChange is static, so without this the handler would keep the service alive and
        // keep updating it after disposal.
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
    }
}
