// Stand-in for NAudio.Wasapi's Windows Core Audio device API, which needs COM and so runs on Windows
// only. Off Windows the machine has one active render endpoint, the stand-in speakers.
namespace NAudio.CoreAudioApi;

public enum DataFlow { Render, Capture, All }

public enum DeviceState { Active = 1 }

public enum Role { Console, Multimedia, Communications }

public enum AudioClientShareMode { Shared, Exclusive }

public class MMDevice
{
    public string FriendlyName { get; } = "Stand-in speakers (silence)";
}

public class MMDeviceEnumerator
{
    static readonly MMDevice s_Speakers = new MMDevice();

    public MMDevice[] EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask)
    {
        return dataFlow != DataFlow.Capture && stateMask.HasFlag(DeviceState.Active) ? [s_Speakers] : [];
    }

    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
    {
        return dataFlow == DataFlow.Capture ? throw new InvalidOperationException("no capture endpoint") : s_Speakers;
    }
}
