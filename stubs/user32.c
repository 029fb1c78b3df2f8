/*
 * Stand-in for user32.dll's SendMessage on Linux, loaded by Mono as libuser32.so. NativeMailForm
 * sends EM_SETCUEBANNER and EM_SETMARGINS to native edit controls, which Mono's Windows Forms does
 * not have: the message changes nothing and the call returns 0.
 */
#include <stdint.h>

intptr_t SendMessageW(void *window, int32_t message, intptr_t wParam, intptr_t lParam) {
    (void)window;
    (void)message;
    (void)wParam;
    (void)lParam;
    return 0;
}

intptr_t SendMessage(void *window, int32_t message, intptr_t wParam, intptr_t lParam) {
    return SendMessageW(window, message, wParam, lParam);
}
