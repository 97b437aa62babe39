using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using Headphone.Domain.SocketAnswerTool;
using Headphone.Domain.SocketAnswerTool.Abstract;
using Headphone.Infrastructure.SocketAnswerTool;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

// SocketAnswerTool and the native library are process-wide: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Headphone.SocketAnswerTool.Tests;

/// <summary>
/// The library wired as an application wires it, on a SQLite file of its own, with one started
/// service shared by the tests; every SDK log line is kept.
/// </summary>
public sealed class HeadphoneFixture : IDisposable
{
    public ServiceProvider Provider { get; }
    public IHeadphoneDomainService Service { get; }
    public ConcurrentQueue<string> Log { get; } = new();

    public HeadphoneFixture()
    {
        Environment.SetEnvironmentVariable("HEADPHONE_HOST_IP", "127.0.0.1");
        var database = Path.Combine(Path.GetTempPath(), $"headphone-{Guid.NewGuid():N}.db");
        var sqliteOptions = new SqliteOptions { ConnectionString = $"Data Source={database}" };
        var services = new ServiceCollection();
        services.AddSingleton(sqliteOptions);
        services.AddDbContext<HeadphoneSqliteDbContext>(options => options.UseSqlite(sqliteOptions.ConnectionString));
        services.AddScoped<IDeviceRepository, DeviceRepository>();
        services.AddScoped<IAudioCacheRepository, AudioCacheRepository>();
        services.AddMemoryCache();
        services.AddSingleton<IMemoryCacheService, MemoryCacheService>();
        services.AddSingleton<IHeadphoneDomainService, HeadphoneDomainService>();
        Provider = services.BuildServiceProvider();
        using (var scope = Provider.CreateScope())
        {
            scope.ServiceProvider.GetRequiredService<HeadphoneSqliteDbContext>().Database.EnsureCreated();
        }

        Service = Provider.GetRequiredService<IHeadphoneDomainService>();
        Service.OnLogEvent += (_, line) => Log.Enqueue(line);
        StartService();
    }

    public void StartService()
    {
        Service.Start();
        Until(() => Service.IsRunning);
    }

    /// <summary>
    /// The SDK log lines written after the mark (a count of Log taken earlier).
    /// </summary>
    public string[] LogSince(int mark) => Log.Skip(mark).ToArray();

    public static void Until(Func<bool> condition, int milliseconds = 5000)
    {
        var end = DateTime.Now.AddMilliseconds(milliseconds);
        while (!condition())
        {
            Assert.True(DateTime.Now < end, "timed out");
            Thread.Sleep(10);
        }
    }

    public void Dispose()
    {
        Service.Stop();
        Provider.Dispose();
    }
}

[CollectionDefinition("SDK")]
public class SdkCollection : ICollectionFixture<HeadphoneFixture> { }

/// <summary>
/// The headsets' side of the SDK stand-in (stubs/SocketAnswerTool).
/// </summary>
public static class StandIn
{
    const string Dll = "SocketAnswerTool";

    [DllImport(Dll)] public static extern int StandInConnect(uint ip, ushort id, bool connected, byte[] wifiVersion, byte[] mcuVersion);
    [DllImport(Dll)] public static extern int StandInKeypadInfo(ushort id, uint date, ushort wifi, ushort battery, ushort volume, ushort onlineTime);
    [DllImport(Dll)] public static extern int StandInKey(ushort id, EnumKeyValue key, ushort keyNum, ushort echoNum);
    [DllImport(Dll)] public static extern int StandInAIRequest(ushort id);
    [DllImport(Dll)] public static extern int StandInLowBattery(ushort id, ushort battery);
    [DllImport(Dll)] public static extern int StandInRecording(ushort id, uint rate, ushort bits, ushort channels, byte[] data, int len, int chunk);

    /// <summary>
    /// Connects headsets with GBK version strings.
    /// </summary>
    public static void Connect(params ushort[] ids)
    {
        var gbk = Encoding.GetEncoding("GBK");
        foreach (var id in ids)
        {
            Assert.Equal(0, StandInConnect(0xC0A80105, id, true, gbk.GetBytes("无线1.0\0"), gbk.GetBytes("主控2.0\0")));
        }
    }
}
