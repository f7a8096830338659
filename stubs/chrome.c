/*
 * Stand-in browser for trying and testing the screen captures on X11 (built as chrome, and as a copy
 * named msedge). Usage: chrome TITLE PAGE.ppm
 * It opens a top-level window titled TITLE with a strip for tabs and the address bar, and a child
 * window of class Chrome_RenderWidgetHostHWND (the page body) that shows the binary PPM (P6)
 * image PAGE and scrolls it by the wheel (buttons 4/5), stopping at the top and the bottom.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>

#define STRIP_HEIGHT 60
#define VIEW_HEIGHT 400
#define PIXELS_PER_NOTCH 100

static unsigned char *load_ppm(const char *path, int *width, int *height)
{
    FILE *f = fopen(path, "rb");
    int max;
    unsigned char *rgb;
    if (!f || fscanf(f, "P6 %d %d %d", width, height, &max) != 3 || max != 255 || fgetc(f) == EOF) {
        fprintf(stderr, "chrome: not a binary PPM: %s\n", path);
        exit(1);
    }
    rgb = malloc((size_t)*width * *height * 3);
    if (fread(rgb, 3, (size_t)*width * *height, f) != (size_t)*width * *height) {
        fprintf(stderr, "chrome: short PPM: %s\n", path);
        exit(1);
    }
    fclose(f);
    return rgb;
}

int main(int argc, char **argv)
{
    Display *display;
    Window top, page;
    XImage *image;
    XClassHint top_class = { "chrome", "chrome" }, page_class = { "page", "Chrome_RenderWidgetHostHWND" };
    int width, height, view, scroll = 0, screen;
    unsigned char *rgb;
    long pid = getpid();
    GC gc;

    if (argc < 3) {
        fprintf(stderr, "usage: %s TITLE PAGE.ppm\n", argv[0]);
        return 2;
    }
    rgb = load_ppm(argv[2], &width, &height);
    view = height < VIEW_HEIGHT ? height : VIEW_HEIGHT;
    if (!(display = XOpenDisplay(NULL))) {
        fprintf(stderr, "chrome: cannot open display\n");
        return 1;
    }
    screen = DefaultScreen(display);

    top = XCreateSimpleWindow(display, DefaultRootWindow(display), 0, 0, width, STRIP_HEIGHT + view, 0, 0, 0xDEE1E6);
    XStoreName(display, top, argv[1]);
    XChangeProperty(display, top, XInternAtom(display, "_NET_WM_NAME", False), XInternAtom(display, "UTF8_STRING", False),
        8, PropModeReplace, (unsigned char *)argv[1], (int)strlen(argv[1]));
    XChangeProperty(display, top, XInternAtom(display, "_NET_WM_PID", False), XA_CARDINAL, 32, PropModeReplace,
        (unsigned char *)&pid, 1);
    XSetClassHint(display, top, &top_class);
    XSelectInput(display, top, ExposureMask);

    page = XCreateSimpleWindow(display, top, 0, STRIP_HEIGHT, width, view, 0, 0, 0xFFFFFF);
    XSetClassHint(display, page, &page_class);
    XSelectInput(display, page, ExposureMask | ButtonPressMask);

    /* The whole page as one client-side image in the screen's 24-bit TrueColor layout. */
    image = XCreateImage(display, DefaultVisual(display, screen), DefaultDepth(display, screen), ZPixmap, 0,
        malloc((size_t)width * height * 4), width, height, 32, 0);
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++) {
            unsigned char *p = rgb + ((size_t)y * width + x) * 3;
            XPutPixel(image, x, y, (unsigned long)p[0] << 16 | p[1] << 8 | p[2]);
        }
    gc = XCreateGC(display, top, 0, NULL);
    XMapWindow(display, page);
    XMapWindow(display, top);

    for (;;) {
        XEvent event;
        XNextEvent(display, &event);
        if (event.type == ButtonPress && (event.xbutton.button == 4 || event.xbutton.button == 5)) {
            scroll += event.xbutton.button == 4 ? -PIXELS_PER_NOTCH : PIXELS_PER_NOTCH;
            if (scroll > height - view) scroll = height - view;
            if (scroll < 0) scroll = 0;
        } else if (event.type != Expose) {
            continue;
        }
        /* The strip: tab and address bar, drawn as two bands. */
        XSetForeground(display, gc, 0xDEE1E6);
        XFillRectangle(display, top, gc, 0, 0, width, STRIP_HEIGHT / 2);
        XSetForeground(display, gc, 0xFFFFFF);
        XFillRectangle(display, top, gc, 8, STRIP_HEIGHT / 2 + 4, width - 16, STRIP_HEIGHT / 2 - 8);
        XPutImage(display, page, gc, image, 0, scroll, 0, 0, width, view);
        XFlush(display);
    }
}
