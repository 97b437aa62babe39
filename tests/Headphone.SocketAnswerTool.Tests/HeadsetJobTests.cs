/*
 * Drives the shared HeadphoneDomainService from the headset side through StandIn calls and checks
 * what comes back: raised events, SQLite rows, SDK log lines, key-press results and a WAV file.
 * Most checks read fixture.Log after a mark, the line count taken before the call, so that lines
 * from earlier tests are left out. Handlers added to the service stay subscribed after their test,
 * and headsets connected by earlier tests stay in ConnectedDevices.
 */
using Headphone.Domain.SocketAnswerTool;
using Headphone.Infrastructure.SocketAnswerTool;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Sdk = Headphone.Infrastructure.SocketAnswerTool.SocketAnswerTool;

namespace Headphone.SocketAnswerTool.Tests;

/// <summary>
/// The headset jobs of HeadphoneDomainService, with the stand-in playing the headsets. Each test uses
/// headset ids of its own, since connected headsets stay in the shared service.
/// </summary>
[Collection("SDK")]
public class HeadsetJobTests(HeadphoneFixture fixture)
{
    [Fact]
    public void ConnectCarriesTheIdDottedIpAndGbkVersions()
    {
        Device? raised = null;
        fixture.Service.OnKeypadConnectEvent += (_, device) => raised = device;
        // raised is checked right after Connect returns, so the connect event must be raised
        // inside the native call and not later.
        StandIn.Connect(101);

        Assert.NotNull(raised);
        Assert.Equal(("101", "192.168.1.5", "无线1.0", "主控2.0"), (raised.device_id, raised.ip_address, raised.wifi_version, raised.mcu_version));
        Assert.Contains(raised, fixture.Service.ConnectedDevices);

        // A disconnect takes the headset out, a reconnect puts it back once.
        var gbk = System.Text.Encoding.GetEncoding("GBK");
        Assert.Equal(0, StandIn.StandInConnect(0xC0A80105, 101, false, gbk.GetBytes("无线1.0\0"), gbk.GetBytes("主控2.0\0")));
        Assert.DoesNotContain(fixture.Service.ConnectedDevices, d => d.device_id == "101");
        StandIn.Connect(101);
        // Single rather than Contains: a reconnect must not add a second entry for 101.
        Assert.Single(fixture.Service.ConnectedDevices, d => d.device_id == "101");
    }

    [Fact]
    public void StatusPacketRaisesInfoAndStoresOneRowThatTheNextPacketUpdates()
    {
        StandIn.Connect(111);
        var mark = fixture.Log.Count;
        Assert.True(fixture.Service.GetKeypadInfo(111));
        Assert.Contains("GetKeypadInfo(id=111)", fixture.LogSince(mark));

        Device? raised = null;
        fixture.Service.OnKeypadInfoEvent += (_, device) => raised = device;
        // The arguments after the id are unDate, wifi, battery, volume and online time; the stored
        // device_sn is the unDate digits followed by the id.
        StandIn.StandInKeypadInfo(111, 20261214, 60, 90, 5, 120);
        Assert.NotNull(raised);
        Assert.Equal((60, 90, 5, 120, "192.168.1.5", "无线1.0"),
            (raised.wifi_strength, raised.battery_level, raised.volume, raised.online_time, raised.ip_address, raised.wifi_version));

        // Each read uses a new scope and AsNoTracking, so it sees what the service has saved and
        // not an entity cached by an earlier read.
        Device[] Rows(string sn)
        {
            using var scope = fixture.Provider.CreateScope();
            return scope.ServiceProvider.GetRequiredService<HeadphoneSqliteDbContext>().Devices.AsNoTracking().Where(d => d.device_sn == sn).ToArray();
        }
        // The row is checked by polling because the test does not assume it has been saved by the
        // time the event is raised.
        HeadphoneFixture.Until(() => Rows("20261214111").Length == 1);
        StandIn.StandInKeypadInfo(111, 20261214, 60, 70, 5, 180);
        // Battery 90 becomes 70 in the same row, so the second packet updates the row, and Single
        // below rules out an insert.
        HeadphoneFixture.Until(() => Rows("20261214111").Single().battery_level == 70);
        Assert.Single(Rows("20261214111"));

        // A headset that never sent a connect packet stores too.
        StandIn.StandInKeypadInfo(112, 20261214, 60, 50, 5, 10);
        HeadphoneFixture.Until(() => Rows("20261214112").Length == 1);
        Assert.Null(Rows("20261214112")[0].ip_address);
    }

    [Fact]
    public void VolumeReachesTheSdkAndTheResultIsItsCode()
    {
        var mark = fixture.Log.Count;
        // Headset 7 is never connected, yet the volume call still goes to the SDK and returns its
        // code.
        Assert.Equal(SetKeypadVolumeResult.Success, fixture.Service.SetKeypadVolume("7", 30));
        Assert.Contains("SetKeypadVolume(id=7, value=30)", fixture.LogSince(mark));
    }

    [Fact]
    public void PcmSendsGoOneAtATimeUntilTheEndOfSendOrAStop()
    {
        StandIn.Connect(121, 122);
        var service = fixture.Service;
        var ends = 0;
        service.OnEndOfSendAudioEvent += (_, _) => ends++;
        var mark = fixture.Log.Count;
        int Sends() => fixture.LogSince(mark).Count(line => line.StartsWith("SendPcmDataToDevice("));

        // ends is 1 straight after the call, so the end-of-send event fires during the send
        // itself.
        service.SendPcmDataToDevices(new byte[1600], 1600, [121]);
        Assert.Contains("SendPcmDataToDevice(bytes=1600, ids=[121], selected=1, ai=0)", fixture.LogSince(mark));
        Assert.Equal(1, ends);
        Assert.False(service.IsWorking());

        // A send that the SDK does not finish keeps the lock: the next one is ignored until a stop.
        service.SendPcmDataToDevices([], 0, [121]);
        Assert.True(service.IsWorking());
        service.SendPcmDataToDevices(new byte[1600], 1600, [121]);
        // Two sends so far, the 1600-byte one and the empty one; the third was dropped without
        // reaching the SDK.
        Assert.Equal(2, Sends());
        service.StopPcmDataToDevices([121]);
        Assert.Contains("StopPcmDataToDevice(ids=[121], selected=1, ai=0)", fixture.LogSince(mark));
        Assert.False(service.IsWorking());
        service.SendPcmDataToDevices(new byte[1600], 1600, [121]);
        // After the stop, sends go through again; ends is 2 because the empty send never ended.
        Assert.Equal(3, Sends());
        Assert.Equal(2, ends);
    }

    [Fact]
    public async Task QuizRoundsAreRefusedTwiceAndPressesComeBackUnderTheirQuestion()
    {
        StandIn.Connect(131, 132);
        var service = fixture.Service;
        Assert.False(service.StopChoice([131]));
        Assert.True(service.StartChoice([131], 501));
        Assert.False(service.StartChoice([131], 502));
        Assert.True(service.IsWorking());
        StandIn.StandInKey(131, EnumKeyValue.B, 1, 1);
        // The B press from 131, made while round 501 was open, is what GetKeyEventInfoByQId(501)
        // returns below, typed 多选题.
        Assert.True(service.StopChoice([131]));
        Assert.False(service.StopChoice([131]));
        Assert.False(service.IsWorking());

        Assert.False(service.StopTrueOrFalse([132]));
        Assert.True(service.StartTrueOrFalse([132], 503));
        Assert.False(service.StartTrueOrFalse([132], 504));
        StandIn.StandInKey(132, EnumKeyValue.True, 1, 1);
        Assert.True(service.StopTrueOrFalse([132]));
        Assert.False(service.StopTrueOrFalse([132]));

        var choice = Assert.Single(await service.GetKeyEventInfoByQId(501));
        Assert.Equal(((ushort)131, (int)EnumKeyValue.B, "多选题"), (choice.DeviceId, choice.Key, choice.Type));
        var trueOrFalse = Assert.Single(await service.GetKeyEventInfoByQId(503));
        Assert.Equal(((ushort)132, (int)EnumKeyValue.True, "判断题"), (trueOrFalse.DeviceId, trueOrFalse.Key, trueOrFalse.Type));

        // A press while the caller reads the results does not disturb the reading.
        using var presses = (await service.GetKeyEventInfoByQId(501)).GetEnumerator();
        Assert.True(presses.MoveNext());
        StandIn.StandInKey(131, EnumKeyValue.C, 1, 1);
        // The MoveNext after the extra press must neither throw nor yield that press, so the first
        // result stays the only one.
        Assert.False(presses.MoveNext());
    }

    [Fact]
    public void RecordingWritesTheTakeToAWavFileAndReleasesTheLock()
    {
        var service = fixture.Service;
        var businessId = Guid.NewGuid().ToString("N");
        // No recording is running yet, so stop throws; a second start below throws the same way.
        Assert.ThrowsAny<Exception>(() => service.StopAllDevicesRecording(["141"]));

        service.StartAllDevicesRecording(businessId, ["141"]);
        Assert.True(service.IsRecording);
        Assert.True(service.IsWorking());
        Assert.ThrowsAny<Exception>(() => service.StartAllDevicesRecording(businessId, ["141"]));
        var take = new byte[10000];
        Random.Shared.NextBytes(take);
        // With chunk 1024, the 10000 bytes split into nine full chunks and one of 784.
        Assert.Equal(0, StandIn.StandInRecording(141, 16000, 16, 1, take, take.Length, 1024));
        service.StopAllDevicesRecording(["141"]);
        // The recorder thread finishes the file after the stop returns, so this waits up to 2.5 s
        // for IsRecording to clear.
        HeadphoneFixture.Until(() => !service.IsRecording, 2500);

        Assert.True(Assert.Single(service.GetRecordJobs(businessId)).IsDone);
        var wav = File.ReadAllBytes(Path.Combine(Environment.CurrentDirectory, "Recordings", businessId, "141.wav"));
        // The 44-byte header from WavHelper.BuildHeader plus 10000 data bytes gives 10044, so the
        // RIFF size at offset 4 is 10036 and the data size at offset 40 is 10000.
        Assert.Equal(44 + take.Length, wav.Length);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
        // Offsets 20, 22, 24 and 34 hold format 1 (PCM), channels, sample rate and bits, which
        // match the values the take was sent with.
        Assert.Equal((1, 1, 16000, 16), (BitConverter.ToInt16(wav, 20), BitConverter.ToInt16(wav, 22), BitConverter.ToInt32(wav, 24), BitConverter.ToInt16(wav, 34)));
        Assert.Equal(take.Length, BitConverter.ToInt32(wav, 40));
        Assert.Equal(take, wav[44..]);
    }

    [Fact]
    public void AiRequestStopsTheRequestingHeadsetsBeforeTheNextRoundOnlyOnce()
    {
        StandIn.Connect(151, 152, 153);
        var service = fixture.Service;
        StandIn.StandInAIRequest(151);
        // 151 asks twice and 152 once; the stop below names each headset once, in request order.
        StandIn.StandInAIRequest(151);
        StandIn.StandInAIRequest(152);

        var mark = fixture.Log.Count;
        Assert.True(service.StartChoice([153], 505));
        var lines = fixture.LogSince(mark);
        // These two lines are the whole log of this call: pending AI headsets are stopped first,
        // then the round starts.
        Assert.Equal(["StopRecording(ids=[151,152], selected=1)", "StartChoice(ids=[153], selected=1, queNo=505)"], lines);
        service.StopChoice([153]);

        mark = fixture.Log.Count;
        Assert.True(service.StartTrueOrFalse([153], 506));
        service.StopTrueOrFalse([153]);
        // The next round sends no StopRecording, so the first round cleared the pending list.
        Assert.DoesNotContain(fixture.LogSince(mark), line => line.StartsWith("StopRecording"));
    }

    [Fact]
    public void SdkLogLinesAndSocketAnswerToolEventsReachSubscribers()
    {
        var lowBattery = (ushort)0;
        // The handler goes straight onto SocketAnswerTool's static event and is removed right
        // after, so later tests do not hold it.
        OnKeypadLowBatteryEventCallBack handler = (id, battery) => lowBattery = battery;
        Sdk.OnKeypadLowBatteryEvent += handler;
        StandIn.StandInLowBattery(161, 9);
        Sdk.OnKeypadLowBatteryEvent -= handler;
        Assert.Equal(9, lowBattery);

        var mark = fixture.Log.Count;
        fixture.Service.GetKeypadInfo(161);
        // Exactly one line: each SDK log line reaches OnLogEvent once.
        Assert.Equal(["GetKeypadInfo(id=161)"], fixture.LogSince(mark));
    }

    [Fact]
    public void DeviceSelectionSendsAllAsZeroTheGivenIdsOrTheExclusionList()
    {
        StandIn.Connect(171, 172);
        var service = fixture.Service;
        // Starts and stops a round so the next call is not refused, and returns only the
        // StartChoice line.
        string StartChoiceLine(ushort[] ids)
        {
            var mark = fixture.Log.Count;
            Assert.True(service.StartChoice(ids, 507));
            Assert.True(service.StopChoice(ids));
            return fixture.LogSince(mark).First(line => line.StartsWith("StartChoice"));
        }
        // The result includes headsets connected by earlier tests, since the service is shared.
        ushort[] Connected() => service.ConnectedDevices.Select(d => ushort.Parse(d.device_id)).ToArray();

        Assert.Equal("StartChoice(ids=[0], selected=1, queNo=507)", StartChoiceLine(Connected()));
        Assert.Equal("StartChoice(ids=[171], selected=1, queNo=507)", StartChoiceLine([171]));
        // As many ids as are connected, but not the same ones: not every headset.
        Assert.DoesNotContain("ids=[0]", StartChoiceLine([.. Connected()[1..], 9999]));

        var many = Enumerable.Range(1000, 40).Select(i => (ushort)i).ToArray();
        StandIn.Connect(many);
        var requested = many[..35];
        var excluded = Connected().Except(requested).Take(29);
        // 35 of the 40 new headsets are requested; the line carries the unrequested ones in
        // ConnectedDevices order with selected 0, at most 29 as the test takes them.
        Assert.Equal($"StartChoice(ids=[{string.Join(",", excluded)}], selected=0, queNo=507)", StartChoiceLine(requested));
    }
}
