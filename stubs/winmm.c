/* Stand-in for Windows' MCI (winmm.dll, mciSendStringW) on Mono: no sound device, no sound comes
   out. It keeps each open alias with the sound's length (read by libsndfile), its volume and the
   time it was played, answers the commands NekoSoundPad sends, and logs each one to stderr. */
#include <iconv.h>
#include <sndfile.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct Voice { char alias[64]; long len, t0; int vol, loop, played; struct Voice *next; } Voice;
static Voice *voices;

static long now(void) {
  struct timespec t;
  clock_gettime(CLOCK_MONOTONIC, &t);
  return t.tv_sec * 1000L + t.tv_nsec / 1000000;
}

static Voice **find(const char *alias) {
  Voice **v = &voices;
  while (*v && strcmp((*v)->alias, alias)) v = &(*v)->next;
  return v;
}

static int open_alias(const char *cmd) {
  char file[4096], dev[64], alias[64];
  if (sscanf(cmd, "open \"%4095[^\"]\" type %63s alias %63s", file, dev, alias) != 3) return 261;
  FILE *f = fopen(file, "rb");
  if (!f) return 275;   /* MCIERR_FILE_NOT_FOUND */
  fclose(f);
  Voice *v = calloc(1, sizeof *v);
  SF_INFO info = {0};
  SNDFILE *sf = sf_open(file, SFM_READ, &info);
  v->len = sf && info.samplerate > 0 ? info.frames * 1000 / info.samplerate : -1;
  if (sf) sf_close(sf);
  strcpy(v->alias, alias);
  v->vol = 1000;
  v->next = voices; voices = v;
  return 0;
}

static int run(const char *cmd, char *out) {
  char verb[16], alias[64], rest[64] = "";
  if (!strncmp(cmd, "open ", 5)) return open_alias(cmd);
  if (sscanf(cmd, "%15s %63s %63[^\n]", verb, alias, rest) < 2) return 261;   /* MCIERR_UNRECOGNIZED_COMMAND */
  Voice **at = find(alias), *v = *at;
  if (!v) return 263;   /* MCIERR_INVALID_DEVICE_NAME */
  long pos = v->played ? now() - v->t0 : 0;
  if (!strcmp(verb, "set") && !strcmp(rest, "time format milliseconds")) return 0;
  if (!strcmp(verb, "setaudio") && sscanf(rest, "volume to %d", &v->vol) == 1) return 0;
  if (!strcmp(verb, "play") && (!*rest || !strcmp(rest, "repeat"))) { v->loop = *rest != 0; v->played = 1; v->t0 = now(); return 0; }
  if (!strcmp(verb, "close") && !*rest) { *at = v->next; free(v); return 0; }
  if (strcmp(verb, "status")) return 261;
  if (!strcmp(rest, "length") && v->len >= 0) sprintf(out, "%ld", v->len);
  else if (!strcmp(rest, "position")) sprintf(out, "%ld", pos);
  else if (!strcmp(rest, "mode")) strcpy(out, v->played && (v->loop || v->len < 0 || pos < v->len) ? "playing" : "stopped");
  else return 274;   /* MCIERR_UNSUPPORTED_FUNCTION */
  return 0;
}

int mciSendStringW(const unsigned short *cmd, unsigned short *ret, int len, void *hwnd) {
  char buf[8192] = "", out[64] = "";
  size_t n = 0;
  while (cmd[n]) n++;
  char *in = (char *)cmd, *o = buf;
  size_t inLeft = n * 2, outLeft = sizeof buf - 1;
  iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
  iconv(cd, &in, &inLeft, &o, &outLeft);
  iconv_close(cd);
  int rc = run(buf, out);
  for (int i = 0; ret && i < len; i++) if (!(ret[i] = (unsigned char)out[i])) break;
  fprintf(stderr, "mci: %s -> %d %s\n", buf, rc, out);
  return rc;
}
