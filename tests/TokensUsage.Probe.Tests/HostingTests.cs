/*
 * Each test runs the Probe as its own process through ProbeProcess and checks it only from
 * outside. The checks cover the health answer and a 404, the dated file log under the data
 * directory's logs folder, and the exit codes 12, 10 and 11. Those codes come from a second start
 * on the same data directory, a start on a taken port, and a start whose database path is blocked.
 * The last-start-error.json record is also checked. Every test gets fresh temporary data and home
 * folders, so runs never see each other's files.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using TokensUsage.Probe.Tests.Infrastructure;

namespace TokensUsage.Probe.Tests;

/// <summary>Job 1: start, one instance per data directory, port in use, file logs.</summary>
public sealed class HostingTests
{
    [Fact]
    public async Task Starts_answers_health_and_writes_its_log_under_the_data_directory()
    {
        // A fresh folder means any log found below can only come from this process.
        string data = ProbeProcess.NewDirectory("data");
        await using ProbeProcess probe = await ProbeProcess.StartAsync(data, ProbeProcess.NewDirectory("home"));

        using JsonDocument health = JsonDocument.Parse(await probe.Client.GetStringAsync("api/health"));
        Assert.Equal("ok", health.RootElement.GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await probe.Client.GetAsync("api/no-such-route")).StatusCode);
        // Assert.Single fails on zero or several matches, so exactly one probe-*.log must exist
        // after one start.
        string log = Assert.Single(Directory.GetFiles(Path.Combine(data, "logs"), "probe-*.log"));
        // The log must begin with the same path the process got as --TokensUsage:DataDirectory.
        Assert.StartsWith("Data directory: " + data, File.ReadAllText(log));
    }

    [Fact]
    public async Task A_second_start_on_the_same_data_directory_exits_12()
    {
        string data = ProbeProcess.NewDirectory("data");
        // The first instance is started and healthy before the second begins, so the second meets
        // a data directory already in use.
        await using ProbeProcess first = await ProbeProcess.StartAsync(data, ProbeProcess.NewDirectory("home"));
        // Launch does not wait for api/health, because this instance is expected to exit rather
        // than answer.
        await using ProbeProcess second = ProbeProcess.Launch(data, first.Home);

        // If the process has not exited within 60 s the wait is cancelled and the test fails with
        // that exception.
        Assert.Equal(12, await second.WaitForExitAsync(TimeSpan.FromSeconds(60)));
        // The refused second start must leave the first instance serving.
        Assert.True((await first.Client.GetAsync("api/health")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task A_start_on_a_taken_port_exits_10_and_records_the_error()
    {
        // Port 0 lets the OS choose a free loopback port, and the listener stays open so the port
        // is still taken when the probe tries it.
        var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        try
        {
            string data = ProbeProcess.NewDirectory("data");
            await using ProbeProcess probe = ProbeProcess.Launch(data, ProbeProcess.NewDirectory("home"), ((IPEndPoint)taken.LocalEndpoint).Port);

            Assert.Equal(10, await probe.WaitForExitAsync(TimeSpan.FromSeconds(60)));
            using JsonDocument error = JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "last-start-error.json")));
            Assert.Equal("port-in-use", error.RootElement.GetProperty("code").GetString());
        }
        finally
        {
            // Stopping in finally releases the port even when an assertion above fails.
            taken.Stop();
        }
    }

    [Fact]
    public async Task A_start_that_fails_otherwise_exits_11_and_a_good_start_clears_the_record()
    {
        string data = ProbeProcess.NewDirectory("data");
        // A folder where the database file belongs makes the migration fail at start.
        Directory.CreateDirectory(Path.Combine(data, "tokens-usage.db"));
        // The block disposes the failing process before the later start on the same data
        // directory.
        await using (ProbeProcess failing = ProbeProcess.Launch(data, ProbeProcess.NewDirectory("home")))
        {
            Assert.Equal(11, await failing.WaitForExitAsync(TimeSpan.FromSeconds(60)));
        }

        string record = Path.Combine(data, "last-start-error.json");
        using (JsonDocument error = JsonDocument.Parse(File.ReadAllText(record)))
        {
            Assert.Equal("start-failed", error.RootElement.GetProperty("code").GetString());
        }

        // With the folder gone the database file can be created, so the next start can succeed.
        Directory.Delete(Path.Combine(data, "tokens-usage.db"));
        await using ProbeProcess probe = await ProbeProcess.StartAsync(data, ProbeProcess.NewDirectory("home"));
        // Polling allows for the record being removed after api/health already answers.
        await ProbeProcess.Until(() => Task.FromResult(!File.Exists(record)), "the start error record to be cleared");
    }
}
