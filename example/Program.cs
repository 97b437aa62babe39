// The application's part: wire the library into a container, start the service, list the sound
// endpoints, stop.
using Headphone.Domain.SocketAnswerTool;
using Headphone.Domain.SocketAnswerTool.Abstract;
using Headphone.Infrastructure.SocketAnswerTool;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

var sqliteOptions = new SqliteOptions { ConnectionString = "Data Source=headphone.db" };
var services = new ServiceCollection();
services.AddSingleton(sqliteOptions);
// The database path is relative, so the file is created in the working directory.
services.AddDbContext<HeadphoneSqliteDbContext>(options => options.UseSqlite(sqliteOptions.ConnectionString));
services.AddScoped<IDeviceRepository, DeviceRepository>();
services.AddScoped<IAudioCacheRepository, AudioCacheRepository>();
services.AddMemoryCache();
services.AddSingleton<IMemoryCacheService, MemoryCacheService>();
services.AddSingleton<IHeadphoneDomainService, HeadphoneDomainService>();
using var provider = services.BuildServiceProvider();

// The context is registered scoped, so it is resolved and disposed inside a scope; EnsureCreated
// makes the tables if the file has none.
using (var scope = provider.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<HeadphoneSqliteDbContext>().Database.EnsureCreated();
}

var headphone = provider.GetRequiredService<IHeadphoneDomainService>();
headphone.OnLogEvent += (_, line) => Console.WriteLine($"SDK: {line}");
headphone.OnKeypadConnectEvent += (_, device) => Console.WriteLine($"耳返 {device.device_id} {device.ip_address} connected={device.connected}");

headphone.Start();
// Start returns before the service runs, so this polls every 10 ms with no time limit.
while (!headphone.IsRunning)
{
    Thread.Sleep(10);
}
Console.WriteLine($"Audio endpoints: {string.Join(", ", headphone.GetAudioEndPoints())} (default: {headphone.GetDefaultAudioEndPoint()})");
// Stop runs after the endpoint list is printed; the provider is disposed at the end of the program
// through its using.
headphone.Stop();
