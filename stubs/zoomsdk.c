/*
 * Stand-in for Zoom's native audio SDK and the Zoom client behind it (libzoomsdk.so, loaded by
 * ApiWrapper through P/Invoke). It keeps the client's calls (call id, ringing, off hook, held,
 * muted), the audio device registered with it and the last headset status it was told. A command
 * from the integration changes that table as a client would and is reported back through the
 * registered callback, as is what a driver (ZoomClient.cs: the example, a test) does as the user
 * in the client. It prints each command it receives on standard output.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* ZoomAudioCmdData */
enum { ON_HOOK, OFF_HOOK, RING_ON, RING_OFF, MUTE, UNMUTE, HOLD, UNHOLD, HOOK_ON_FAILED, OUTGOING_CALL };
/* ZoomSdkErrorCode */
enum { SUCCESS, FAILED, INVALID_PARAMETER, NOT_SUPPORTED };

static const char *const command_names[] = { "OnHook", "OffHook", "RingOn", "RingOff", "Mute", "UnMute",
                                              "Hold", "UnHold", "HookOnFailed", "OutgoingCall" };
static const char *const rf_names[] = { "Good", "Bad", "Off" };

typedef struct {
    int result, error_code, audio_status;
    const char *device_name, *device_guid, *error_info, *usb_vid, *usb_pid;
} audio_response;

typedef struct {
    int result, error_code, audio_status;
    const char *call_id, *device_name, *device_guid, *error_info, *usb_vid, *usb_pid;
} multi_call_audio_response;

typedef struct {
    int battery_level, is_battery_low, rf_quality, is_in_range, is_connected_by_dongle;
    const char *device_name, *dongle_name, *device_guid, *device_model_name, *dongle_fw_version,
        *headset_fw_version, *dongle_product_id, *headset_product_id;
} bt_device_status;

typedef void (*audio_callback)(const audio_response *);
typedef void (*multi_call_audio_callback)(const multi_call_audio_response *);

#define MAX_CALLS 16
#define MAX_REPORTS 16
#define TEXT 256

typedef struct { char id[16]; int ring, off_hook, held, muted, hook_on_fails; } call;
typedef struct { int status; char call_id[16]; } report;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int running = 1, multi_call_capable = 1, initialized, multi_call_enabled, next_call_id = 1001;
static call calls[MAX_CALLS];
static int call_count;
static report reports[MAX_REPORTS];
static int report_count;
static char device_name[TEXT], device_guid[TEXT], device_vid[TEXT], device_pid[TEXT], status_text[1024];
static audio_callback on_audio;
static multi_call_audio_callback on_multi_call_audio;

static void say(const char *format, const char *a, const char *b)
{
    printf("[zoom] ");
    printf(format, a, b);
    printf("\n");
    fflush(stdout);
}

static void queue_report(int status, const call *c)
{
    if (report_count < MAX_REPORTS) {
        reports[report_count].status = status;
        snprintf(reports[report_count++].call_id, sizeof reports[0].call_id, "%s", c ? c->id : "");
    }
}

/* Runs after the lock is released, so a callback may call back into the SDK. */
static void send_reports(void)
{
    report pending[MAX_REPORTS];
    char name[TEXT], guid[TEXT], vid[TEXT], pid[TEXT];
    int count, multi, i;
    audio_callback single_cb;
    multi_call_audio_callback multi_cb;

    pthread_mutex_lock(&lock);
    count = report_count;
    memcpy(pending, reports, sizeof reports);
    report_count = 0;
    multi = multi_call_enabled;
    single_cb = initialized ? on_audio : NULL;
    multi_cb = initialized ? on_multi_call_audio : NULL;
    strcpy(name, device_name); strcpy(guid, device_guid); strcpy(vid, device_vid); strcpy(pid, device_pid);
    pthread_mutex_unlock(&lock);

    for (i = 0; i < count; i++) {
        if (multi && multi_cb) {
            multi_call_audio_response r = { 1, 0, pending[i].status, pending[i].call_id, name, guid, "", vid, pid };
            multi_cb(&r);
        } else if (!multi && single_cb) {
            audio_response r = { 1, 0, pending[i].status, name, guid, "", vid, pid };
            single_cb(&r);
        }
    }
}

static call *find_call(const char *id)
{
    int i;
    for (i = 0; i < call_count; i++)
        if (strcmp(calls[i].id, id) == 0)
            return &calls[i];
    return NULL;
}

/* The first ringing call, or else the first off-hook one that is held or not, as asked. */
static call *first_call(int ring, int held)
{
    int i;
    for (i = 0; i < call_count; i++)
        if (ring ? calls[i].ring : calls[i].off_hook && !calls[i].ring && calls[i].held == held)
            return &calls[i];
    return NULL;
}

/* A single-call client has no call ids: a command goes to the ringing call when it answers,
 * else to the connected one, else to an off-hook (held) one, else to the ringing or first one. */
static call *single_call_target(int status)
{
    call *c = status == OFF_HOOK ? first_call(1, 0) : NULL;
    if (!c) c = first_call(0, 0);
    if (!c) c = first_call(0, 1);
    if (!c) c = first_call(1, 0);
    return c ? c : (call_count ? &calls[0] : NULL);
}

static void hold_others(const call *c)
{
    int i;
    for (i = 0; i < call_count; i++)
        if (&calls[i] != c && calls[i].off_hook && !calls[i].held && !calls[i].ring) {
            calls[i].held = 1;
            queue_report(HOLD, &calls[i]);
        }
}

static call *new_call(void)
{
    call *c;
    if (call_count == MAX_CALLS) return NULL;
    c = &calls[call_count++];
    memset(c, 0, sizeof *c);
    snprintf(c->id, sizeof c->id, "%d", next_call_id++);
    return c;
}

/* Changes the table as the client does for one command on one call, and queues the reports. */
static void apply(int status, call *c)
{
    switch (status) {
    case OFF_HOOK:
        if (c->ring) { c->ring = 0; queue_report(RING_OFF, c); }
        hold_others(c);
        c->off_hook = 1;
        c->held = 0;
        queue_report(OFF_HOOK, c);
        break;
    case ON_HOOK:
        if (c->ring) { c->ring = 0; queue_report(RING_OFF, c); }
        queue_report(ON_HOOK, c);
        *c = calls[--call_count];
        break;
    case MUTE:
    case UNMUTE:
        c->muted = status == MUTE;
        queue_report(status, c);
        break;
    case HOLD:
        c->held = 1;
        queue_report(HOLD, c);
        break;
    case UNHOLD:
        hold_others(c);
        c->held = 0;
        queue_report(UNHOLD, c);
        break;
    case HOOK_ON_FAILED:
        c->hook_on_fails = 1;
        break;
    }
}

static void command(int status, const char *call_id)
{
    call *c;
    pthread_mutex_lock(&lock);
    if (status < ON_HOOK || status > OUTGOING_CALL) {
        pthread_mutex_unlock(&lock);
        say("unknown command %s%s", "", "");
        return;
    }
    say(call_id ? "SetAudioCommandForMultiCall %s call %s" : "SetAudioCommand %s%s", command_names[status], call_id ? call_id : "");
    c = call_id ? find_call(call_id) : single_call_target(status);
    if (!initialized)
        say("not initialized, %s ignored%s", command_names[status], "");
    else if (!c)
        say("no such call, %s ignored%s", command_names[status], "");
    else if (status == ON_HOOK && c->hook_on_fails) {
        c->hook_on_fails = 0;
        queue_report(HOOK_ON_FAILED, c);
    } else if (status != RING_ON && status != RING_OFF && status != OUTGOING_CALL)
        apply(status, c);
    pthread_mutex_unlock(&lock);
    send_reports();
}

/* ---- The plug-in's side (ApiWrapper) ---- */

int zoomsdk_initialize(void)
{
    pthread_mutex_lock(&lock);
    say("InitializeZoomSDK: %s%s", running ? "client running" : "client not running", "");
    initialized = running;
    pthread_mutex_unlock(&lock);
    return initialized;
}

int zoomsdk_is_running(void) { return running; }

void zoomsdk_uninitialize(void)
{
    pthread_mutex_lock(&lock);
    say("UnintializeZoomSDK%s%s", "", "");
    initialized = multi_call_enabled = 0;
    on_audio = NULL;
    on_multi_call_audio = NULL;
    pthread_mutex_unlock(&lock);
}

void zoomsdk_register_audio_callback(audio_callback cb) { on_audio = cb; }

void zoomsdk_register_multi_call_audio_callback(multi_call_audio_callback cb) { on_multi_call_audio = cb; }

void zoomsdk_set_audio_command(int status) { command(status, NULL); }

void zoomsdk_set_audio_command_for_multi_call(int status, const char *call_id) { command(status, call_id ? call_id : ""); }

int zoomsdk_set_audio_device(const char *name, const char *guid, const char *vid, const char *pid)
{
    pthread_mutex_lock(&lock);
    snprintf(device_name, TEXT, "%s", name ? name : "");
    snprintf(device_guid, TEXT, "%s", guid ? guid : "");
    snprintf(device_vid, TEXT, "%s", vid ? vid : "");
    snprintf(device_pid, TEXT, "%s", pid ? pid : "");
    say("SetAudioDevice %s {%s}", device_name, device_guid);
    pthread_mutex_unlock(&lock);
    return initialized && device_name[0] != 0;
}

int zoomsdk_enable_multi_call_control(void)
{
    pthread_mutex_lock(&lock);
    multi_call_enabled = initialized && multi_call_capable;
    say("EnableMultiCallControl: %s%s", multi_call_enabled ? "enabled" : "not supported", "");
    pthread_mutex_unlock(&lock);
    return multi_call_enabled ? SUCCESS : NOT_SUPPORTED;
}

int zoomsdk_get_client_version(char *buffer, int size)
{
    if (!initialized) return FAILED;
    snprintf(buffer, size, "%s", multi_call_capable ? "6.2.0 (stand-in)" : "5.17.0 (stand-in)");
    return SUCCESS;
}

/* The call table as [{"callId":"1001","audioStatus":1,"mute":false},...]. */
int zoomsdk_get_multi_call_info_json(char *buffer, int size)
{
    int i, used;
    pthread_mutex_lock(&lock);
    used = snprintf(buffer, size, "[");
    for (i = 0; i < call_count && used < size; i++) {
        const call *c = &calls[i];
        int status = c->ring ? RING_ON : c->held ? HOLD : OFF_HOOK;
        used += snprintf(buffer + used, size - used, "%s{\"callId\":\"%s\",\"audioStatus\":%d,\"mute\":%s}",
                         i ? "," : "", c->id, status, c->muted ? "true" : "false");
    }
    if (used < size) used += snprintf(buffer + used, size - used, "]");
    pthread_mutex_unlock(&lock);
    return used < size ? SUCCESS : FAILED;
}

int zoomsdk_notify_bluetooth_device_status(const bt_device_status *s)
{
    if (!s || s->rf_quality < 0 || s->rf_quality > 2) return INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    snprintf(status_text, sizeof status_text,
             "name=%s dongle=%s battery=%d batteryLow=%d rf=%s inRange=%d byDongle=%d guid=%s headsetPid=%s donglePid=%s",
             s->device_name ? s->device_name : "", s->dongle_name ? s->dongle_name : "", s->battery_level,
             s->is_battery_low, rf_names[s->rf_quality], s->is_in_range, s->is_connected_by_dongle,
             s->device_guid ? s->device_guid : "", s->headset_product_id ? s->headset_product_id : "",
             s->dongle_product_id ? s->dongle_product_id : "");
    say("NotifyBluetoothDeviceStatus %s%s", status_text, "");
    pthread_mutex_unlock(&lock);
    return SUCCESS;
}

/* ---- The driver's side (ZoomClient): the user in the Zoom client ---- */

void zoomclient_set_running(int value) { running = value; }

/* A new client: no calls, no device, no status, running and multi-call capable. */
void zoomclient_reset(void)
{
    pthread_mutex_lock(&lock);
    call_count = report_count = 0;
    device_name[0] = device_guid[0] = device_vid[0] = device_pid[0] = status_text[0] = 0;
    running = multi_call_capable = 1;
    pthread_mutex_unlock(&lock);
}

void zoomclient_set_multi_call(int value) { multi_call_capable = value; }

/* A call comes in (ring) or is made from the client (outgoing); returns its id. */
int zoomclient_new_call(int outgoing, char *id, int size)
{
    call *c;
    pthread_mutex_lock(&lock);
    c = new_call();
    if (c && outgoing) {
        hold_others(c);
        c->off_hook = 1;
        queue_report(OUTGOING_CALL, c);
        queue_report(OFF_HOOK, c);
    } else if (c) {
        c->ring = 1;
        queue_report(RING_ON, c);
    }
    snprintf(id, size, "%s", c ? c->id : "");
    pthread_mutex_unlock(&lock);
    send_reports();
    return c != NULL;
}

/* The user answers (OffHook), ends (OnHook), mutes, holds or resumes a call in the client;
 * HookOnFailed makes the plug-in's next OnHook for the call fail. */
int zoomclient_act(int status, const char *call_id)
{
    call *c;
    pthread_mutex_lock(&lock);
    c = call_id && call_id[0] ? find_call(call_id) : single_call_target(status);
    if (c) apply(status, c);
    pthread_mutex_unlock(&lock);
    send_reports();
    return c != NULL;
}

int zoomclient_registered_device(char *buffer, int size)
{
    pthread_mutex_lock(&lock);
    snprintf(buffer, size, "%s|%s|%s|%s", device_name, device_guid, device_vid, device_pid);
    pthread_mutex_unlock(&lock);
    return SUCCESS;
}

int zoomclient_last_status(char *buffer, int size)
{
    pthread_mutex_lock(&lock);
    snprintf(buffer, size, "%s", status_text);
    pthread_mutex_unlock(&lock);
    return SUCCESS;
}
