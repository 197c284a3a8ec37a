/*
 * Starts a SignalR hub in this process on a loopback port and connects to it through
 * SignalRHelper. The helper gives a typed IMeterServer proxy whose calls become hub invocations,
 * and it routes the hub's messages to a registered IMeterClient. The hub records each connection's
 * client version and token in a static queue, which the test reads afterwards. A second test
 * checks AsyncParallelForEach: every item runs, concurrency stays at the given degree, and an
 * exception from the body reaches the caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using SolvoZo.AzureFunctions.OC.Helper;
using SolvoZo.Betta.Transport;
using SolvoZo.Tests;
using Xunit;

/// <summary>
/// Calibrate has no matching hub method, and Stop returns void, so the test cannot await it and
/// waits for the client event instead.
/// </summary>
public interface IMeterServer
{
    Task<int> Add(int a, int b);
    Task Start(string serial);
    void Stop(string serial);
    Task Calibrate(string serial);
}

public interface IMeterClient
{
    void StatusChanged(string serial, int status);
}

/// <summary>A minimal hub on 127.0.0.1, as an instrument communication server would offer one.</summary>
public class MeterHub : Hub
{
    /// <summary>
    /// Static because SignalR creates a new hub instance for each call, so an instance field would
    /// not outlive the connection event.
    /// </summary>
    public static readonly ConcurrentQueue<string> Connected = new();
    public override Task OnConnectedAsync()
    {
        var request = Context.GetHttpContext().Request;
        // The token comes from the Authorization header when present, otherwise from the
        // access_token query with "Bearer " added, so the entry reads "name:version Bearer
        // token-1" either way.
        Connected.Enqueue(request.Headers["ClientVersion"] + " " + (request.Headers.Authorization.ToString() is { Length: > 0 } auth ? auth : "Bearer " + request.Query["access_token"]));
        return Task.CompletedTask;
    }
    public int Add(int a, int b) => a + b;
    /// <summary>
    /// Replies only to the calling connection, with status 1 for Start and 0 for Stop.
    /// </summary>
    public Task Start(string serial) => Clients.Caller.SendAsync("StatusChanged", serial, 1);
    public Task Stop(string serial) => Clients.Caller.SendAsync("StatusChanged", serial, 0);
}

public class BettaTransportTests
{
    class MeterClient : IMeterClient
    {
        public readonly ConcurrentQueue<string> Events = new();
        public void StatusChanged(string serial, int status) => Events.Enqueue(serial + ":" + status);
    }

    [Fact]
    public async Task SignalRProxyCallsTheHubAndTheHubCallsTheClient()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the system choose a free port; after StartAsync, app.Urls holds the bound
        // address used below.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddSignalR().AddNewtonsoftJsonProtocol();
        await using var app = builder.Build();
        app.MapHub<MeterHub>("/meters");
        await app.StartAsync();

        var connection = SignalRHelper.CreateConnection(app.Urls.Single(), "meters", "token-1");
        // The client is registered before StartAsync, so a handler exists before any server
        // message can arrive.
        var helper = SignalRHelper.CreateHelperAndProxy<IMeterServer>(connection, out var server);
        var client = new MeterClient();
        helper.RegisterClient<IMeterClient>(client);
        await connection.StartAsync();

        var entry = Assembly.GetEntryAssembly().GetName();
        // The ClientVersion header carries the entry assembly's name and version, and the token
        // passed to CreateConnection arrives as a bearer token.
        Assert.Equal($"{entry.Name}:{entry.Version} Bearer token-1", MeterHub.Connected.Single());
        Assert.Equal(5, await server.Add(2, 3));
        await server.Start("SN1");
        server.Stop("SN1");
        // Stop is not awaited and its event comes back asynchronously, so the test polls until
        // both events are queued.
        SmsTestEnv.WaitFor(() => client.Events.Count == 2);
        // Sorting descending puts "SN1:1" before "SN1:0", so the check does not depend on arrival
        // order.
        Assert.Equal(new[] { "SN1:1", "SN1:0" }, client.Events.OrderByDescending(x => x));
        // a call the hub does not offer fails on the caller's task
        await Assert.ThrowsAsync<HubException>(() => server.Calibrate("SN1"));
        await connection.DisposeAsync();
    }

    [Fact]
    public async Task AsyncParallelForEachRunsEveryItemAtMostItsDegreeAtOnce()
    {
        int running = 0, most = 0;
        var done = new ConcurrentBag<int>();
        await Enumerable.Range(1, 12).AsyncParallelForEach(async i =>
        {
            int now = Interlocked.Increment(ref running);
            // The lock makes the read, compare and write of most one step across concurrently
            // running items.
            lock (done) most = Math.Max(most, now);
            // The delay keeps items overlapping, so with 12 items and degree 3 the peak actually
            // reaches 3.
            await Task.Delay(20);
            done.Add(i);
            Interlocked.Decrement(ref running);
        }, 3);
        Assert.Equal(Enumerable.Range(1, 12), done.OrderBy(x => x));
        // Exactly 3: the degree is never exceeded, and it is reached.
        Assert.Equal(3, most);

        // Here no degree is given and the source is an IAsyncEnumerable; the exception thrown for
        // item 2 surfaces from the awaited call.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Items().AsyncParallelForEach(i => i == 2 ? throw new InvalidOperationException() : Task.CompletedTask));
    }

    static async IAsyncEnumerable<int> Items()
    {
        for (int i = 1; i <= 3; i++)
        {
            // Yielding makes each item arrive asynchronously rather than synchronously.
            await Task.Yield();
            yield return i;
        }
    }
}
