/*
 * Checks that the service opens the SDK socket on start and tears it down on stop, and that it
 * binds to one of this machine's addresses when the host setting is unset. Each test starts the
 * service again at its end, so later tests in the collection find it running.
 */
using System.Net.NetworkInformation;
using Xunit;

namespace Headphone.SocketAnswerTool.Tests;

[Collection("SDK")]
public class ServiceLifecycleTests(HeadphoneFixture fixture)
{
    [Fact]
    public void StartOpensTheSocketOnTheConfiguredHostAndStopTearsItDown()
    {
        var service = fixture.Service;
        Assert.True(service.IsRunning);
        Assert.Contains("InitSocket(host=127.0.0.1, udpPort=4567, broadcastPort=10000)", fixture.Log);

        service.Stop();
        Assert.False(service.IsRunning);
        Assert.False(service.IsWorking());
        // The SDK is destroyed on the service's own thread: the headsets can no longer reach it.
        HeadphoneFixture.Until(() => StandIn.StandInLowBattery(1, 50) != 0);

        // Restarting brings the SDK back, so the same call succeeds again.
        fixture.StartService();
        Assert.Equal(0, StandIn.StandInLowBattery(1, 50));
    }

    [Fact]
    public void UnsetHostAddressOpensTheSocketOnAnAddressOfThisMachine()
    {
        var ownAddresses = NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address.ToString());
        var mark = fixture.Log.Count;
        fixture.Service.Stop();
        Environment.SetEnvironmentVariable("HEADPHONE_HOST_IP", null);
        try
        {
            fixture.StartService();
        }
        finally
        {
            // The finally block restores the host address even if the start throws.
            Environment.SetEnvironmentVariable("HEADPHONE_HOST_IP", "127.0.0.1");
        }

        var host = fixture.LogSince(mark).Single(line => line.StartsWith("InitSocket(")).Split('=', ',')[1];
        Assert.Contains(host, ownAddresses);
        fixture.Service.Stop();
        fixture.StartService();
    }
}
