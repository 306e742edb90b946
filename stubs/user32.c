/* Stand-in for the message queue of Windows' user32.dll, which this machine lacks: PostMessage queues
   a message for its window handle and PeekMessage hands a window's messages out in order. The build
   compiles it to libuser32.so, which Mono loads for DllImport("user32.dll"). */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>

#define PM_REMOVE 1

typedef struct {
    void *hwnd;
    unsigned int message;
    uintptr_t wParam;
    intptr_t lParam;
    unsigned int time;
    int x, y;
    unsigned int lPrivate;
} MSG;

struct queued {
    MSG msg;
    struct queued *next;
};

static struct queued *queue;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* As ProximityDeviceEvents declares it: int wParam and lParam. */
int PostMessage(void *hWnd, unsigned int Msg, int wParam, int lParam)
{
    struct queued *item = calloc(1, sizeof *item), **last;
    if (!item)
        return 0;
    item->msg.hwnd = hWnd;
    item->msg.message = Msg;
    item->msg.wParam = wParam;
    item->msg.lParam = lParam;
    pthread_mutex_lock(&lock);
    for (last = &queue; *last; last = &(*last)->next)
        ;
    *last = item;
    pthread_mutex_unlock(&lock);
    return 1;
}

/* The oldest message for hWnd (any window when NULL) within the filter (all when both are 0). */
int PeekMessage(MSG *lpMsg, void *hWnd, unsigned int wMsgFilterMin, unsigned int wMsgFilterMax, unsigned int wRemoveMsg)
{
    struct queued **at, *item;
    pthread_mutex_lock(&lock);
    for (at = &queue; (item = *at); at = &item->next)
        if ((!hWnd || item->msg.hwnd == hWnd)
            && ((!wMsgFilterMin && !wMsgFilterMax) || (item->msg.message >= wMsgFilterMin && item->msg.message <= wMsgFilterMax)))
            break;
    if (item) {
        *lpMsg = item->msg;
        if (wRemoveMsg & PM_REMOVE) {
            *at = item->next;
            free(item);
        }
    }
    pthread_mutex_unlock(&lock);
    return item != NULL;
}
