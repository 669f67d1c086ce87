/* Stand-in for the Windows DLLs that StudioHost calls (kernel32, user32, wtsapi32), which don't
   exist here. Mono loads it in their place through the <dllmap> entries in BrataLia-Trial.exe.config.
   Posted messages and session locks go through X11: a lock is the X screen saver turning on. */
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/class.h>
#include <mono/metadata/object.h>

#define WM_WTSSESSION_CHANGE 0x02B1
#define WTS_SESSION_LOCK 7

/* Mono closes the SafeFileHandle that holds the job as a file descriptor, so a job is one of ours. */
intptr_t CreateJobObject(void *attributes, const void *name) { return open("/dev/null", O_RDONLY | O_CLOEXEC); }
int SetInformationJobObject(intptr_t job, int kind, void *info, int bytes) { return 1; }
int AssignProcessToJobObject(intptr_t job, void *process) { return 1; }

static pthread_mutex_t posting = PTHREAD_MUTEX_INITIALIZER;
static Display *poster;
static Atom postAtom;

/* Mono's X11 driver queues a ClientMessage of type _SWF_PostMessageAtom as a posted message, and
   sending it from a connection of our own wakes the window's message loop. */
int PostMessage(Window window, int msg, intptr_t wParam, intptr_t lParam) {
    XEvent event = {0};
    int sent = 0;
    pthread_mutex_lock(&posting);
    if (!poster && (poster = XOpenDisplay(NULL))) postAtom = XInternAtom(poster, "_SWF_PostMessageAtom", False);
    if (poster) {
        event.xclient.type = ClientMessage;
        event.xclient.window = window;
        event.xclient.message_type = postAtom;
        event.xclient.format = 32;
        event.xclient.data.l[0] = window;
        event.xclient.data.l[1] = msg;
        event.xclient.data.l[2] = wParam;
        event.xclient.data.l[3] = lParam;
        sent = XSendEvent(poster, window, False, NoEventMask, &event) != 0;
        XFlush(poster);
    }
    pthread_mutex_unlock(&posting);
    return sent;
}

static volatile Window watched;
static int saverEvent;

/* Runs on a thread of its own and never calls into Mono, so the process still exits. */
static void *WatchScreenSaver(void *display) {
    XEvent event;
    for (;;) {
        XNextEvent(display, &event);
        Window window = watched;
        // Mono gives every process the session id 0, which StudioHost compares with.
        if (event.type == saverEvent + ScreenSaverNotify && ((XScreenSaverNotifyEvent *)&event)->state == ScreenSaverOn && window)
            PostMessage(window, WM_WTSSESSION_CHANGE, WTS_SESSION_LOCK, 0);
    }
    return NULL;
}

int WTSRegisterSessionNotification(Window window, int flags) {
    int error;
    pthread_t thread;
    Display *display = XOpenDisplay(NULL);
    if (!display || !XScreenSaverQueryExtension(display, &saverEvent, &error)) return 0;
    XScreenSaverSelectInput(display, DefaultRootWindow(display), ScreenSaverNotifyMask);
    XFlush(display);
    watched = window;
    return pthread_create(&thread, NULL, WatchScreenSaver, display) == 0 && pthread_detach(thread) == 0;
}

/* Called on the window's own thread, right before SessionWindow.Dispose calls DestroyHandle, which
   Mono 6.8 can't do for a NativeWindow that is not a control's: the window lets go of its handle
   here, so DestroyHandle finds nothing to destroy. */
int WTSUnRegisterSessionNotification(Window window) {
    watched = 0;
    MonoClass *native = mono_class_from_name(mono_image_loaded("System.Windows.Forms"), "System.Windows.Forms", "NativeWindow");
    void *args[] = { &window };
    MonoObject *owner = mono_runtime_invoke(mono_class_get_method_from_name(native, "FromHandle", 1), NULL, args, NULL);
    if (owner) mono_runtime_invoke(mono_class_get_method_from_name(native, "ReleaseHandle", 0), owner, NULL, NULL);
    return 1;
}
