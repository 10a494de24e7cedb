/* Stand-in for the game client that `Game` names: a plain native program, built under that file
 * name so that the process list shows it under that name. It prints the folder it runs in and the
 * settings files it finds there, then runs until it is closed. */
#include <stdio.h>
#include <unistd.h>

static void show(const char *name) {
    FILE *file = fopen(name, "r");
    if (file == NULL) { printf("%s: missing\n", name); return; }
    printf("%s:\n", name);
    int c;
    while ((c = fgetc(file)) != EOF) putchar(c);
    fclose(file);
}

int main(void) {
    char folder[4096];
    printf("game running in %s\n", getcwd(folder, sizeof folder) ? folder : "?");
    show("locale.cfg");
    show("metin2.cfg");
    fflush(stdout);
    for (;;) pause();
}
