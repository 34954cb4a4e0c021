/* Stand-in for kernel32's CreateHardLink under Mono on Linux, loaded with LD_PRELOAD: Mono maps
   kernel32.dll to its own library, which lacks this function. The UTF-16 paths are converted to
   UTF-8 and linked with link(2). */
#include <iconv.h>
#include <stdlib.h>
#include <uchar.h>
#include <unistd.h>

static char *utf8(const char16_t *text) {
  size_t units = 0;
  while (text[units]) units++;
  size_t in = units * 2, out = units * 3 + 1;
  char *result = calloc(out, 1), *source = (char *)text, *target = result;
  iconv_t convert = iconv_open("UTF-8", "UTF-16LE");
  iconv(convert, &source, &in, &target, &out);
  iconv_close(convert);
  return result;
}

int CreateHardLink(const char16_t *destination, const char16_t *source, void *security) {
  char *to = utf8(destination), *from = utf8(source);
  int linked = link(from, to) == 0;
  free(to);
  free(from);
  return linked;
}
