/* Stand-in for user32's message queue (Windows): PostMessageW queues a message for a window,
   PeekMessageW takes the oldest one for that window off (with PM_REMOVE). Called members only. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>

typedef struct { intptr_t hwnd; uint32_t message; uintptr_t wParam; intptr_t lParam; uint32_t time; int32_t x, y; } MSG;
typedef struct node { MSG msg; struct node *next; } node;

#define PM_REMOVE 1

static node *queue;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

int PostMessageW(intptr_t hwnd, uint32_t message, uintptr_t wParam, intptr_t lParam)
{
    node *n = calloc(1, sizeof *n), **end;
    if (!n) return 0;
    n->msg.hwnd = hwnd; n->msg.message = message; n->msg.wParam = wParam; n->msg.lParam = lParam;
    pthread_mutex_lock(&lock);
    for (end = &queue; *end; end = &(*end)->next) ;
    *end = n;
    pthread_mutex_unlock(&lock);
    return 1;
}

/* the message filter is not kept: every caller takes any message */
int PeekMessageW(MSG *msg, intptr_t hwnd, uint32_t filterMin, uint32_t filterMax, uint32_t removeMsg)
{
    node **at, *found = NULL;
    pthread_mutex_lock(&lock);
    for (at = &queue; *at; at = &(*at)->next) {
        if ((*at)->msg.hwnd == hwnd) {
            found = *at;
            *msg = found->msg;
            if (removeMsg & PM_REMOVE) { *at = found->next; free(found); }
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    return found != NULL;
}
