/* Stand-in for the recompiled game prospi3.exe, which is a host program and is not rebuilt here.
   It prints the arguments and PROSPI3_* environment variables it was given, to standard output and
   to launch.txt in its --user_data_root folder, and exits 1 when its --game_data_root folder has no
   default.xex, else 0. */
#include <stdio.h>
#include <string.h>
#include <unistd.h>

extern char **environ;

static void report(FILE *out, int argc, char **argv) {
  for (int i = 1; i < argc; i++) fprintf(out, "%s\n", argv[i]);
  for (char **variable = environ; *variable; variable++)
    if (strncmp(*variable, "PROSPI3_", 8) == 0) fprintf(out, "%s\n", *variable);
}

static const char *option(int argc, char **argv, const char *name) {
  for (int i = 1; i < argc; i++)
    if (strncmp(argv[i], name, strlen(name)) == 0) return argv[i] + strlen(name);
  return ".";
}

int main(int argc, char **argv) {
  char path[4096];
  report(stdout, argc, argv);
  snprintf(path, sizeof path, "%s/launch.txt", option(argc, argv, "--user_data_root="));
  FILE *log = fopen(path, "w");
  if (log) {
    report(log, argc, argv);
    fclose(log);
  }
  snprintf(path, sizeof path, "%s/default.xex", option(argc, argv, "--game_data_root="));
  return access(path, F_OK) == 0 ? 0 : 1;
}
