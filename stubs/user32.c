/*
 * Stand-in for the caret calls of Windows' user32.dll, which Mono lacks off Windows.
 * It draws nothing: it keeps the one caret of the process, its position and whether
 * it is shown, and reports success as user32 does.
 */
#include <stdint.h>

static int caret_created;
static int caret_shown;
static int caret_x;
static int caret_y;

int CreateCaret(intptr_t hwnd, intptr_t hbm, int cx, int cy)
{
	caret_created = 1;
	caret_shown = 0;
	return 1;
}

int DestroyCaret(void)
{
	caret_created = 0;
	caret_shown = 0;
	return 1;
}

int SetCaretPos(int x, int y)
{
	caret_x = x;
	caret_y = y;
	return 1;
}

int ShowCaret(intptr_t hwnd)
{
	caret_shown = caret_created;
	return 1;
}

int HideCaret(intptr_t hwnd)
{
	caret_shown = 0;
	return 1;
}
