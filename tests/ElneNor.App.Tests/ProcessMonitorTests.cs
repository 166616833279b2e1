/*
 * Checks ProcessMonitor.GetTopAsync while a background task busy-spins to give this test process
 * measurable CPU load. Rows must come sorted by CPU percent descending, each within 0 to 100, with
 * this process above zero.
 */
using ElneNor.App.Services;

namespace ElneNor.App.Tests;

public class ProcessMonitorTests
{
    [Fact]
    public async Task GetTopAsync_ranks_running_processes_by_cpu_since_its_baseline()
    {
        using var stop = new CancellationTokenSource();
        var spin = Task.Run(() => { while (!stop.IsCancellationRequested) { } });
        try
        {
            // int.MaxValue asks for every row, so this process is certain to be among them.
            var rows = await new ProcessMonitor().GetTopAsync(int.MaxValue);

            Assert.Equal(rows.OrderByDescending(r => r.CpuPercent).Select(r => r.Id), rows.Select(r => r.Id));
            Assert.All(rows, r => Assert.InRange(r.CpuPercent, 0, 100));
            var me = Assert.Single(rows, r => r.Id == Environment.ProcessId);
            Assert.True(me.CpuPercent > 0, me.CpuText);
        }
        finally
        {
            stop.Cancel();
            await spin;
        }
    }
}
