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

        fixture.StartService();
        Assert.Equal(0, StandIn.StandInLowBattery(1, 50));
    }
}
