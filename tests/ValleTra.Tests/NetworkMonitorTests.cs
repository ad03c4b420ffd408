/*
 * Checks that NetworkMonitor waits for a quiet period after Refresh. Two calls in a row raise
 * NetworkStateChanged once, about ten seconds later, and the state it then holds lists the same
 * interfaces the OS reports.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using ValleTra.SystemMonitoring;

namespace ValleTra.Tests;

public class NetworkMonitorTests
{
    [Fact]
    public async Task Two_refreshes_raise_one_change_after_the_quiet_period_holding_this_machines_interfaces()
    {
        var monitor = new NetworkMonitor();
        var raised = 0;
        var firstRaised = new TaskCompletionSource<TimeSpan>();
        var clock = Stopwatch.StartNew();
        // The event may be raised on another thread, so the counter is incremented atomically and
        // TrySetResult records only the first time.
        monitor.NetworkStateChanged += (sender, e) =>
        {
            Interlocked.Increment(ref raised);
            firstRaised.TrySetResult(clock.Elapsed);
        };

        monitor.Refresh();
        monitor.Refresh();
        var elapsed = await firstRaised.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // Long enough for the first Refresh's event to arrive had it not been cancelled.
        await Task.Delay(2000);

        // The 9.9-second lower bound checks that the event waited out the quiet period instead of
        // firing at once.
        Assert.InRange(elapsed, TimeSpan.FromSeconds(9.9), TimeSpan.FromSeconds(15));
        Assert.Equal(1, raised);
        Assert.Equal(
            NetworkInterface.GetAllNetworkInterfaces().Select(i => i.Id).Order(),
            monitor.CurrentNetworkState.NetworkInterfaces.Select(i => i.Id).Order());
    }
}
