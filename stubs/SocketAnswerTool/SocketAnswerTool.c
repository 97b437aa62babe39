/*
 * Stand-in for the vendor's headset SDK (SocketAnswerTool.dll) and the headsets behind it, a device
 * and its driver that this machine does not have. It keeps the session state and the registered
 * callbacks; every command answers 0 while a session is started (non-zero otherwise) and writes one
 * line naming the call and its arguments through the log callback. The StandIn... functions play the
 * headsets' side: they raise the device callbacks while the socket is open.
 */
#include <stdarg.h>
#include <stdio.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))
typedef unsigned short u16;
typedef unsigned int u32;

static struct {
    void (*connect)(u32, u16, int, const char *, const char *);
    void (*key)(u16, int, u16, u16);
    void (*ai_request)(u16);
    void (*audio)(u16, const void *, int, int, u16, unsigned char, u16);
    void (*real_time_audio)(u16, u32, u16, u16, const void *, int, u16);
    void (*audio_start)(u16, u32, u16, u16, u16);
    void (*audio_content)(u16, const void *, int);
    void (*audio_end)(u16, unsigned char, u16);
    void (*udp_audio)(u16, const void *, int);
    void (*end_of_send)(void);
    void (*microphone_request)(u16);
    void (*info)(u16, u32, u16, u16, u16, u16);
    void (*low_battery)(u16, u16);
    void (*log)(const char *);
} cb;

static int created, started, socket_open;
static u16 record_que_no;

static void log_line(const char *fmt, ...)
{
    static __thread char line[1024];
    va_list args;
    if (!cb.log)
        return;
    va_start(args, fmt);
    vsnprintf(line, sizeof line, fmt, args);
    va_end(args);
    cb.log(line);
}

/* "[1,2,3]" for a device id list; thread-local, valid until the next call on the thread. */
static const char *ids(const u16 *list, u16 count)
{
    static __thread char text[512];
    size_t n = 0;
    text[n++] = '[';
    for (u16 i = 0; i < count && n < sizeof text - 8; i++)
        n += snprintf(text + n, sizeof text - n, i ? ",%u" : "%u", list[i]);
    snprintf(text + n, sizeof text - n, "]");
    return text;
}

static int answer(void) { return started ? 0 : -1; }

/* Session */
EXPORT int CreateAnswerToolObj(void) { created = 1; log_line("CreateAnswerToolObj()"); return 0; }
EXPORT int HaveUsbHost(void) { log_line("HaveUsbHost()"); return 0; }
EXPORT int SetHostType(int host) { log_line("SetHostType(host=%d)", host); return created ? 0 : -1; }
EXPORT int StartSession(void) { started = created; log_line("StartSession()"); return answer(); }
EXPORT int SetEndAudioDelayLoop(int loop) { log_line("SetEndAudioDelayLoop(loop=%d)", loop); return answer(); }

EXPORT int InitSocket(u32 host_ip, u16 udp_port, u16 broadcast_port)
{
    log_line("InitSocket(host=%u.%u.%u.%u, udpPort=%u, broadcastPort=%u)", host_ip >> 24, (host_ip >> 16) & 0xFF,
             (host_ip >> 8) & 0xFF, host_ip & 0xFF, udp_port, broadcast_port);
    socket_open = started;
    return answer();
}

EXPORT int CloseSocket(void) { log_line("CloseSocket()"); socket_open = 0; return answer(); }

EXPORT int DestroyAnswerToolObj(void)
{
    log_line("DestroyAnswerToolObj()");
    created = started = socket_open = 0;
    memset(&cb, 0, sizeof cb);
    return 0;
}

/* Commands */
EXPORT int GetKeypadInfo(u16 id) { log_line("GetKeypadInfo(id=%u)", id); return answer(); }
EXPORT int SetKeypadVolume(u32 id, int value) { log_line("SetKeypadVolume(id=%u, value=%d)", id, value); return answer(); }

/* A finished send raises the end-of-send callback; an empty one sends nothing and fails. */
EXPORT int SendPcmDataToDevice(const unsigned char *data, int len, const u16 *list, u16 count, int selected, int ai)
{
    log_line("SendPcmDataToDevice(bytes=%d, ids=%s, selected=%d, ai=%d)", len, ids(list, count), selected, ai);
    if (!started)
        return -1;
    if (!data || len <= 0)
        return -2;
    if (cb.end_of_send)
        cb.end_of_send();
    return 0;
}

EXPORT int StopPcmDataToDevice(const u16 *list, u16 count, int selected, int ai)
{
    log_line("StopPcmDataToDevice(ids=%s, selected=%d, ai=%d)", ids(list, count), selected, ai);
    return answer();
}

EXPORT int StartRecording(const u16 *list, u16 count, int selected, u16 que_no)
{
    log_line("StartRecording(ids=%s, selected=%d, queNo=%u)", ids(list, count), selected, que_no);
    if (started)
        record_que_no = que_no;
    return answer();
}

EXPORT int StopRecording(const u16 *list, u16 count, int selected)
{
    log_line("StopRecording(ids=%s, selected=%d)", ids(list, count), selected);
    return answer();
}

EXPORT int StartAudioContent(const u16 *list, u16 count, int selected)
{
    log_line("StartAudioContent(ids=%s, selected=%d)", ids(list, count), selected);
    return answer();
}

EXPORT int SendPcmData(const unsigned char *data, int len) { log_line("SendPcmData(bytes=%d)", len); return answer(); }

EXPORT int StopAudioContent(const u16 *list, u16 count, int selected)
{
    log_line("StopAudioContent(ids=%s, selected=%d)", ids(list, count), selected);
    return answer();
}

EXPORT int StartChoice(const u16 *list, u16 count, int selected, u16 que_no)
{
    log_line("StartChoice(ids=%s, selected=%d, queNo=%u)", ids(list, count), selected, que_no);
    return answer();
}

EXPORT int StopChoice(const u16 *list, u16 count, int selected)
{
    log_line("StopChoice(ids=%s, selected=%d)", ids(list, count), selected);
    return answer();
}

EXPORT int StartTrueOrFalse(const u16 *list, u16 count, int selected, u16 que_no)
{
    log_line("StartTrueOrFalse(ids=%s, selected=%d, queNo=%u)", ids(list, count), selected, que_no);
    return answer();
}

EXPORT int StopTrueOrFalse(const u16 *list, u16 count, int selected)
{
    log_line("StopTrueOrFalse(ids=%s, selected=%d)", ids(list, count), selected);
    return answer();
}

/* Callback registration */
#define SETTER(name, field) \
    EXPORT void name(__typeof__(cb.field) f) { cb.field = f; }
SETTER(SetKeypadConnectCallBack2, connect)
SETTER(SetKeyEventCallBack, key)
SETTER(SetKeypadAIRequesCallBack, ai_request)
SETTER(SetKeypadAudioEventCallBack, audio)
SETTER(SetRealTimeKeypadAudioEventCallBack, real_time_audio)
SETTER(SetKeypadAudioStartEventCallBack, audio_start)
SETTER(SetKeypadAudioContentEventCallBack, audio_content)
SETTER(SetKeypadAudioEndEventCallBack, audio_end)
SETTER(SetKeypadUdpAudioEventCallBack, udp_audio)
SETTER(SetEndOfSendAudioEventCallBack, end_of_send)
SETTER(SetKeypadMicrophoneRequestCallBack, microphone_request)
SETTER(SetKeypadInfoEventCallBack, info)
SETTER(SetKeypadLowBatteryEventCallBack, low_battery)
SETTER(SetLogEventCallBack, log)

/* The headsets' side */
EXPORT int StandInConnect(u32 ip, u16 id, int connected, const char *wifi_version, const char *mcu_version)
{
    if (!socket_open || !cb.connect)
        return -1;
    cb.connect(ip, id, connected, wifi_version, mcu_version);
    return 0;
}

EXPORT int StandInKeypadInfo(u16 id, u32 date, u16 wifi, u16 battery, u16 volume, u16 online_time)
{
    if (!socket_open || !cb.info)
        return -1;
    cb.info(id, date, wifi, battery, volume, online_time);
    return 0;
}

EXPORT int StandInKey(u16 id, int key, u16 key_num, u16 echo_num)
{
    if (!socket_open || !cb.key)
        return -1;
    cb.key(id, key, key_num, echo_num);
    return 0;
}

EXPORT int StandInAIRequest(u16 id)
{
    if (!socket_open || !cb.ai_request)
        return -1;
    cb.ai_request(id);
    return 0;
}

EXPORT int StandInLowBattery(u16 id, u16 battery)
{
    if (!socket_open || !cb.low_battery)
        return -1;
    cb.low_battery(id, battery);
    return 0;
}

/* One recording take: start (numbered as the last StartRecording), the content in chunks, end. */
EXPORT int StandInRecording(u16 id, u32 rate, u16 bits, u16 channels, const unsigned char *data, int len, int chunk)
{
    if (!socket_open || !cb.audio_start || !cb.audio_content || !cb.audio_end || chunk <= 0)
        return -1;
    cb.audio_start(id, rate, bits, channels, record_que_no);
    for (int at = 0; at < len; at += chunk)
        cb.audio_content(id, data + at, len - at < chunk ? len - at : chunk);
    cb.audio_end(id, 0, record_que_no);
    return 0;
}
