/*
 * Exercises the in-memory cache, the SQLite repositories for audio cache rows and devices, the
 * circular byte buffer and the recorder's folder setup. Each repository test takes its own DI
 * scope, but the database is shared. For that reason the device test tags its rows with a random
 * prefix and filters on it.
 */
using Headphone.Domain.SocketAnswerTool;
using Headphone.Infrastructure.SocketAnswerTool;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Headphone.SocketAnswerTool.Tests;

[Collection("SDK")]
public class StoreAndBufferTests(HeadphoneFixture fixture)
{
    [Fact]
    public void MemoryCacheRoundTripsValuesAndClearAllLeavesNothing()
    {
        var cache = fixture.Provider.GetRequiredService<IMemoryCacheService>();
        cache.Set("a", 42);
        cache.Set<string?>("b", null);
        Assert.Equal(42, cache.Get<int>("a"));
        // A key set to null still exists.
        Assert.True(cache.Exists("b"));

        cache.Remove("a");
        Assert.False(cache.Exists("a"));

        cache.Set("c", "value");
        cache.ClearAll();
        Assert.False(cache.Exists("b"));
        // After ClearAll, a missing string key reads back as null.
        Assert.Null(cache.Get<string>("c"));
    }

    [Fact]
    public async Task AudioCacheRowIsStoredAndFound()
    {
        using var scope = fixture.Provider.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<IAudioCacheRepository>();
        var created = await repository.CreateAsync(new AudioCache());

        Assert.NotNull(await repository.FindOneAsync(x => x.id == created.id));
    }

    [Fact]
    public async Task DeviceQueriesReturnTodaysAndLastHoursRowsOnly()
    {
        using var scope = fixture.Provider.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<IDeviceRepository>();
        var context = scope.ServiceProvider.GetRequiredService<HeadphoneSqliteDbContext>();
        var prefix = Guid.NewGuid().ToString("N");
        async Task<Device> Stored(string name, DateTime? updatedAt)
        {
            var device = await repository.CreateAsync(new Device { device_id = "1", device_sn = prefix + name });
            if (updatedAt != null)
            {
                // EF Core turns the interpolated values into parameters, overwriting the stamp set
                // on create.
                await context.Database.ExecuteSqlAsync($"UPDATE Devices SET updated_at = {updatedAt} WHERE id = {device.id}");
            }
            return device;
        }
        await Stored("fresh", null);
        var twoHoursAgo = DateTime.Now.AddHours(-2);
        await Stored("two-hours", twoHoursAgo);
        await Stored("yesterday", DateTime.Today.AddMinutes(-1));
        // An update stamps an old row again.
        var updated = await Stored("updated", DateTime.Today.AddDays(-2));
        // Restamping moves the two-day-old row into both the today and last-hour results.
        await repository.UpdateAsync(updated);

        string[] Ours(IEnumerable<Device>? devices) =>
            devices!.Where(d => d.device_sn!.StartsWith(prefix)).Select(d => d.device_sn![prefix.Length..]).Order().ToArray();
        // The two-hours row counts as today only when two hours ago is still today; at 01:00 it
        // falls to 23:00 yesterday.
        Assert.Equal(twoHoursAgo >= DateTime.Today ? ["fresh", "two-hours", "updated"] : ["fresh", "updated"], Ours(await repository.GetDevicesToday()));
        Assert.Equal(["fresh", "updated"], Ours(await repository.GetDevicesWithinLastHour()));
    }

    [Fact]
    public void RingBufferKeepsOrderAcrossTheWrapWhenFullAndRefusesOverCapacity()
    {
        var buffer = new BlockCopyCircularBuffer(10);
        var output = new byte[10];
        // With capacity 10, writing 8 and reading 6 leaves bytes 7 and 8; writing 8 more then
        // wraps and fills all 10.
        Assert.Equal(8, buffer.Write([1, 2, 3, 4, 5, 6, 7, 8], 0, 8));
        Assert.Equal(6, buffer.Read(output, 0, 6));

        // Wraps and fills the buffer exactly: head and tail meet.
        Assert.Equal(8, buffer.Write([9, 10, 11, 12, 13, 14, 15, 16], 0, 8));
        Assert.True(buffer.IsFull);
        // A full buffer accepts nothing and returns 0.
        Assert.Equal(0, buffer.Write([99], 0, 1));
        Assert.Equal(10, buffer.Read(output, 0, 10));
        Assert.Equal(new byte[] { 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 }, output);
        Assert.True(buffer.IsEmpty);

        // An 11-byte write exceeds capacity 10 and stores no byte at all, as Length 0 shows.
        Assert.Equal(0, buffer.Write(new byte[11], 0, 11));
        Assert.Equal(0, buffer.Length);
        buffer.Write([1, 2], 0, 2);
        // Clear drops the two bytes, so the read finds nothing.
        buffer.Clear();
        Assert.Equal(0, buffer.Read(output, 0, 1));
    }

    [Fact]
    public void RecorderInitCreatesTheBusinessFolder()
    {
        var recorder = new AudioRecorder(fixture.Provider.GetRequiredService<IMemoryCacheService>());
        var businessId = Guid.NewGuid().ToString("N");
        // Init builds the folder under Recordings in the current directory and creates it.
        recorder.Init(businessId);

        Assert.Equal(Path.Combine(Environment.CurrentDirectory, "Recordings", businessId), recorder.BusinessFolder);
        Assert.True(Directory.Exists(recorder.BusinessFolder));
        Assert.Equal(businessId, recorder.CurrentBusinessId);
    }
}
