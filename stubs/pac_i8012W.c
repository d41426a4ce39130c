/* Stand-in for pac_i8012W.dll, the driver library of the i-8012W analog input
 * module, which this machine lacks. It lets the wrapper's DllImport calls run:
 * slots 0-7 each hold a 16-channel module whose inputs, in volts, come from the
 * environment variable PAC_I8012W_AI (comma-separated, channel 0 first).
 * Built as pac_i8012W.dll.so by stubs/pac_i8012W.targets. */
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define CLOCK 10000000u
#define FIFO 8192
#define BAD(s) if ((s) < 0 || (s) > 7 || !mods[s].init) return -1
#define BADCG(ch, g) if ((ch) < 0 || (ch) > 15 || (g) < 0 || (g) > 3) return -1

typedef void (*isr_t)(int slot);
static struct mod
{
    int init, gain, chcnt, run, full, fired, level, isr_on, trig;
    unsigned rate;
    unsigned long long made, used;
    double t0;
    isr_t isr;
    pthread_t thread;
} mods[8];
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static const double range[4] = { 10, 5, 2.5, 1.25 };

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static int round_clip(double c)
{
    return c > 32767 ? 32767 : c < -32767 ? -32767 : (int)(c < 0 ? c - 0.5 : c + 0.5);
}

static double input(int ch)
{
    const char *p = getenv("PAC_I8012W_AI");
    for (; p && ch > 0; ch--)
        if ((p = strchr(p, ',')))
            p++;
    return p ? atof(p) : 0;
}

/* calibrated code of a channel, and the module's own gain (32768 = 1.0) and offset */
static int code(int ch, int g) { return round_clip(input(ch) / range[g] * 32767); }
static unsigned gainval(int ch, int g) { return 32784 + ch * 16 + g * 4; }
static int offset(int ch, int g) { return ch - 3 * g - 4; }
static short raw(int ch, int g) { return round_clip((code(ch, g) - offset(ch, g)) * 32768.0 / gainval(ch, g)); }
static int calib(int ch, int g, short r) { return round_clip(r * (double)gainval(ch, g) / 32768 + offset(ch, g)); }
static float volts(int hex, int g) { return hex * range[g] / 32767; }

static unsigned divide(unsigned rate)
{
    unsigned d = (CLOCK + rate / 2) / rate;
    return CLOCK / (d ? d : 1);
}

/* samples that came into the FIFO since StartMagicScan; with mu held */
static unsigned fill(struct mod *m)
{
    if (m->run)
        m->made = (now() - m->t0) * m->rate;
    if (m->made - m->used > FIFO)
        m->full = 1;
    return m->made - m->used;
}

static short take(int s, short *d, unsigned cnt, unsigned *n, int block)
{
    struct mod *m = &mods[s];
    for (;;)
    {
        pthread_mutex_lock(&mu);
        unsigned have = fill(m);
        if (m->full || have >= cnt || !block || !m->run)
        {
            short ret = m->full ? -2 : have ? 0 : -3;
            *n = m->full ? 0 : have < cnt ? have : cnt;
            for (unsigned i = 0; i < *n; i++, m->used++)
                d[i] = raw(m->used % m->chcnt, m->gain);
            pthread_mutex_unlock(&mu);
            return ret;
        }
        pthread_mutex_unlock(&mu);
        usleep(1000);
    }
}

static void *isr_loop(void *arg)
{
    int s = (int)(long)arg;
    struct mod *m = &mods[s];
    while (m->isr_on)
    {
        pthread_mutex_lock(&mu);
        int call = !m->fired && fill(m) >= (unsigned)m->level;
        m->fired |= call;
        pthread_mutex_unlock(&mu);
        if (call)
            m->isr(s);
        usleep(1000);
    }
    return NULL;
}

short pac_i8012W_Init(int slot)
{
    if (slot < 0 || slot > 7)
        return -1;
    mods[slot].init = 1;
    return 0;
}

short pac_i8012W_GetLibVersion(void) { return 0x0101; }
void pac_i8012W_GetLibDate(char *date) { strcpy(date, __DATE__); }
short pac_i8012W_GetFirmwareVersion(int slot) { BAD(slot); return 0x0103; }

short pac_i8012W_Read_AIHexALL(int slot, int chcnt, int gain, short *val)
{
    BAD(slot);
    BADCG(chcnt - 1, gain);
    for (int ch = 0; ch < chcnt; ch++)
        val[ch] = code(ch, gain);
    return 0;
}

short pac_i8012W_Read_AIHex(int slot, int ch, int gain, short *val)
{
    BAD(slot);
    BADCG(ch, gain);
    *val = code(ch, gain);
    return 0;
}

short pac_i8012W_Read_AIALL(int slot, int chcnt, int gain, float *val)
{
    short hex[16];
    short ret = pac_i8012W_Read_AIHexALL(slot, chcnt, gain, hex);
    for (int ch = 0; !ret && ch < chcnt; ch++)
        val[ch] = volts(hex[ch], gain);
    return ret;
}

short pac_i8012W_Read_AI(int slot, int ch, int gain, float *val)
{
    short hex;
    short ret = pac_i8012W_Read_AIHex(slot, ch, gain, &hex);
    if (!ret)
        *val = volts(hex, gain);
    return ret;
}

short pac_i8012W_ConfigMagicScan(int slot, int gain, int chcnt, int type, unsigned samplerate, unsigned *realrate)
{
    BAD(slot);
    BADCG(chcnt - 1, gain);
    if (!samplerate)
        return -1;
    pthread_mutex_lock(&mu);
    mods[slot].gain = gain;
    mods[slot].chcnt = chcnt;
    *realrate = mods[slot].rate = divide(samplerate);
    pthread_mutex_unlock(&mu);
    return 0;
}

short pac_i8012W_StartMagicScan(int slot)
{
    BAD(slot);
    pthread_mutex_lock(&mu);
    struct mod *m = &mods[slot];
    m->t0 = now();
    m->made = m->used = m->full = 0;
    m->run = 1;
    pthread_mutex_unlock(&mu);
    return 0;
}

short pac_i8012W_StopMagicScan(int slot)
{
    BAD(slot);
    pthread_mutex_lock(&mu);
    fill(&mods[slot]);
    mods[slot].run = 0;
    pthread_mutex_unlock(&mu);
    return 0;
}

short pac_i8012W_Read_FIFO_Block(int slot, short *data, unsigned cnt, unsigned *readcnt)
{
    BAD(slot);
    return take(slot, data, cnt, readcnt, 1);
}

short pac_i8012W_Read_FIFO_NonBlock(int slot, short *data, unsigned cnt, short *readcnt)
{
    BAD(slot);
    unsigned n;
    short ret = take(slot, data, cnt, &n, 0);
    *readcnt = n;
    return ret;
}

short pac_i8012W_ReadFIFO_ISR(int slot, short *data, short *readcnt)
{
    BAD(slot);
    return pac_i8012W_Read_FIFO_NonBlock(slot, data, mods[slot].level, readcnt);
}

short pac_i8012W_InstallMagicScanISR(int slot, isr_t isr, short leveltype)
{
    BAD(slot);
    struct mod *m = &mods[slot];
    if (m->isr_on)
        return -1;
    m->isr = isr;
    m->level = leveltype;
    m->fired = 0;
    m->isr_on = 1;
    pthread_create(&m->thread, NULL, isr_loop, (void *)(long)slot);
    return 0;
}

short pac_i8012W_UnInstallMagicScanISR(int slot)
{
    BAD(slot);
    if (mods[slot].isr_on)
    {
        mods[slot].isr_on = 0;
        pthread_join(mods[slot].thread, NULL);
    }
    return 0;
}

short pac_i8012W_ClearINT(int slot)
{
    BAD(slot);
    mods[slot].fired = 0;
    return 0;
}

short pac_i8012W_ConfigTrigOut(int slot, unsigned samplerate, unsigned *realrate)
{
    BAD(slot);
    if (!samplerate)
        return -1;
    *realrate = divide(samplerate);
    mods[slot].trig = 1;
    return 0;
}

/* the trigger output is a pin of the module: nothing here reads it */
short pac_i8012W_Enable_TrigOut(int slot) { BAD(slot); return mods[slot].trig ? 0 : -1; }
short pac_i8012W_Disable_TrigOut(int slot) { BAD(slot); return 0; }

short pac_i8012W_ReadGainOffset(int slot, int ch, int gain, unsigned short *GainValue, short *offsetValue)
{
    BAD(slot);
    BADCG(ch, gain);
    *GainValue = gainval(ch, gain);
    *offsetValue = offset(ch, gain);
    return 0;
}

short pac_i8012W_CalibrationHEX(int slot, int ch, int gain, short rawcode, short *hval)
{
    BAD(slot);
    BADCG(ch, gain);
    *hval = calib(ch, gain, rawcode);
    return 0;
}

short pac_i8012W_CalibrationFloat(int slot, int ch, int gain, short rawcode, float *fval)
{
    short hex;
    short ret = pac_i8012W_CalibrationHEX(slot, ch, gain, rawcode, &hex);
    if (!ret)
        *fval = volts(hex, gain);
    return ret;
}
