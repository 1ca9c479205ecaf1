/*
 * Stand-in for the board on the serial line: a plain model, not the board's firmware. It opens a
 * pseudo-terminal, links its slave as /dev/ttyUSB0 (-p NAME picks another name) and answers the
 * protocol of src/CUCom.cs from memory: an MCU flash of 512 KiB laid out as on the LPC2368 and a
 * data flash of 1 MiB, both erased to 0xFF. One line on stdout per command handled.
 *
 * Options: -p NAME port under /dev, -s NNNNNN serial number, -b N PCB version, -l N loader
 * version, -v N software version mark at MCU flash address 512000 (left erased without it).
 */
#define _GNU_SOURCE
#include <fcntl.h>
#include <poll.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

#define DEVICE_ID 0x14
#define MCU_SIZE (512 * 1024)
#define DF_SIZE (1024 * 1024)
#define MARK_ADDR 512000

static int master;
static char link_path[256];
static unsigned char sn[6] = { '1', '2', '3', '4', '5', '6' };
static uint32_t pcb_ver = 100, ldr_ver = 100;
static unsigned char mcu[MCU_SIZE];
/* 256 bytes past the end, so that a 256-byte read near the end stays in the array. */
static unsigned char dflash[DF_SIZE + 256];
static uint32_t mcu_read_addr, df_read_addr;
/* Blocks since the last PLD configuration start, -1 before any start. */
static int pld_blocks = -1;

static uint32_t get32(const unsigned char *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

static void put32(unsigned char *p, uint32_t v)
{
    for (int i = 0; i < 4; i++)
        p[i] = v >> (8 * i);
}

static unsigned char checksum(const unsigned char *p, int n)
{
    unsigned char sum = 0;
    while (n--)
        sum += *p++;
    return sum;
}

/* Start of LPC2368 sector s, its size in *size; -1 for an unknown sector. */
static long sector_start(int s, long *size)
{
    *size = s >= 8 && s < 22 ? 32768 : 4096;
    if (s < 0 || s > 27)
        return -1;
    if (s < 8)
        return s * 4096L;
    if (s < 22)
        return (s - 7) * 32768L;
    return 491520L + (s - 22) * 4096L;
}

/* One byte from the line, waiting without end when wait_ms < 0; -1 when none came in time. */
static int get_byte(int wait_ms)
{
    struct pollfd p = { master, POLLIN, 0 };
    unsigned char b;
    if (poll(&p, 1, wait_ms) <= 0 || read(master, &b, 1) != 1)
        return -1;
    return b;
}

static void put_bytes(const unsigned char *p, int n)
{
    while (n > 0) {
        ssize_t r = write(master, p, n);
        if (r <= 0)
            return;
        p += r;
        n -= r;
    }
}

/*
 * Reads a frame of n payload bytes into f: 1 to handle it, 0 when it is dropped for its id,
 * serial number or checksum, -1 when it stopped arriving for over a second, -2 when that was a
 * lone id byte, which is an ID probe.
 */
static int get_frame(unsigned char *f, int n)
{
    for (int i = 0; i < n + 8; i++) {
        int c = get_byte(i ? 1000 : -1);
        if (c < 0)
            return i == 1 && f[0] == DEVICE_ID ? -2 : -1;
        f[i] = c;
    }
    if (f[0] != DEVICE_ID || memcmp(f + 1, sn, 6) || f[n + 7] != checksum(f, n + 7))
        return 0;
    return 1;
}

static void put_frame(const unsigned char *d, int n)
{
    unsigned char f[256 + 8];
    f[0] = DEVICE_ID;
    memcpy(f + 1, sn, 6);
    memcpy(f + 7, d, n);
    f[n + 7] = checksum(f, n + 7);
    put_bytes(f, n + 8);
}

/* Payload size of the host's data frame for a command that sends data, else 0. */
static int data_in_size(int code)
{
    switch (code) {
    case 0x20: case 0x30: case 0xF0: case 0xF1: return 1;
    case 0x21: return 261;
    case 0x22: return 4;
    case 0x2A: return 264;
    case 0x2B: return 8;
    case 0x31: return 260;
    }
    return 0;
}

/* Payload size of the device's data frame for a command that returns data, else 0. */
static int data_out_size(int code)
{
    switch (code) {
    case 0x02: return 12;
    case 0x23: case 0x2C: return 256;
    case 0x32: return 1;
    }
    return 0;
}

/* Carries out a command that sends data d; returns its status, 0 when done. */
static int take_data(int code, const unsigned char *d, long *addr)
{
    long start, size;
    uint32_t a = 0, len;

    switch (code) {
    case 0x20:
        start = sector_start(d[0], &size);
        if (start < 0 || d[0] <= 8)
            return 1;
        *addr = start;
        memset(mcu + start, 0xFF, size);
        return 0;
    case 0x21:
        *addr = a = get32(d + 1);
        start = sector_start(d[0], &size);
        if (start < 0 || a < start || a >= start + size)
            return 1;
        /* Programming clears bits only: a block written over unerased flash reads back wrong. */
        for (int i = 0; i < 256; i++)
            mcu[a + i] &= d[5 + i];
        return 0;
    case 0x22:
        *addr = a = get32(d);
        if (a > MCU_SIZE - 256)
            return 1;
        mcu_read_addr = a;
        return 0;
    case 0x2A:
    case 0x2B:
        *addr = a = get32(d);
        len = get32(d + 4);
        if (a > DF_SIZE || len > DF_SIZE - a || (code == 0x2A && len > 256))
            return 1;
        if (code == 0x2A)
            memcpy(dflash + a, d + 8, len);
        else
            df_read_addr = a;
        return 0;
    case 0x30:
        pld_blocks = 0;
        return 0;
    case 0x31:
        if (get32(d) > 256)
            return 1;
        if (pld_blocks >= 0)
            pld_blocks++;
        return 0;
    }
    return 0; /* 0xF0 disconnect, 0xF1 exit */
}

/* Fills the data frame of a command that returns data. */
static void give_data(int code, unsigned char *d, long *addr)
{
    switch (code) {
    case 0x02:
        put32(d, pcb_ver);
        put32(d + 4, ldr_ver);
        memcpy(d + 8, mcu + MARK_ADDR, 4);
        break;
    case 0x23:
        memcpy(d, mcu + (*addr = mcu_read_addr), 256);
        break;
    case 0x2C:
        memcpy(d, dflash + (*addr = df_read_addr), 256);
        break;
    case 0x32:
        d[0] = pld_blocks > 0;
        break;
    }
}

/*
 * One session: the ID reply (the probe has been read), the sync, then commands until disconnect,
 * exit or a frame that stops arriving. Returns 1 when it ended on a lone id byte, a new probe.
 */
static int session(void)
{
    unsigned char f[264 + 8], d[256];
    int r, code, n, status;
    long addr;

    d[0] = DEVICE_ID;
    memcpy(d + 1, sn, 6);
    d[7] = 0;
    d[8] = checksum(d, 8);
    put_bytes(d, 9);
    if ((r = get_frame(f, 0)) != 1)
        return r == -2;
    for (int i = 0; i < 6; i++)
        d[i] = ~sn[i];
    put_frame(d, 6);
    for (;;) {
        if ((r = get_frame(f, 1)) < 0)
            return r == -2;
        code = f[7];
        if (r == 0 || !(data_in_size(code) || data_out_size(code)))
            continue;
        d[0] = ~code;
        put_frame(d, 1);
        addr = -1;
        if ((n = data_in_size(code))) {
            if ((r = get_frame(f, n)) < 0)
                return r == -2;
            if (r == 0)
                continue;
            d[0] = status = take_data(code, f + 7, &addr);
            put_frame(d, 1);
        } else {
            n = data_out_size(code);
            memset(d, 0, sizeof d);
            give_data(code, d, &addr);
            put_frame(d, n);
            if ((r = get_frame(f, 1)) < 0)
                return r == -2;
            if (r == 0)
                continue;
            status = f[7];
        }
        if (addr >= 0)
            printf("command 0x%02X address 0x%08lX status %d\n", code, addr, status);
        else
            printf("command 0x%02X status %d\n", code, status);
        if (code == 0xF0 || code == 0xF1)
            return 0;
    }
}

static void stop(int sig)
{
    (void)sig;
    unlink(link_path);
    _exit(0);
}

int main(int argc, char **argv)
{
    const char *port = "ttyUSB0";
    struct termios t;
    int opt, slave, probed = 0;

    memset(mcu, 0xFF, sizeof mcu);
    memset(dflash, 0xFF, sizeof dflash);
    while ((opt = getopt(argc, argv, "p:s:b:l:v:")) != -1) {
        switch (opt) {
        case 'p': port = optarg; break;
        case 's':
            if (strlen(optarg) != 6 || strspn(optarg, "0123456789") != 6) {
                fprintf(stderr, "device: the serial number is six digits\n");
                return 2;
            }
            memcpy(sn, optarg, 6);
            break;
        case 'b': pcb_ver = strtoul(optarg, NULL, 0); break;
        case 'l': ldr_ver = strtoul(optarg, NULL, 0); break;
        case 'v': put32(mcu + MARK_ADDR, strtoul(optarg, NULL, 0)); break;
        default:
            fprintf(stderr, "usage: device [-p NAME] [-s NNNNNN] [-b PCB] [-l LOADER] [-v SOFTWARE]\n");
            return 2;
        }
    }
    master = posix_openpt(O_RDWR | O_NOCTTY);
    if (master < 0 || grantpt(master) || unlockpt(master)) {
        perror("device: pseudo-terminal");
        return 1;
    }
    /* Held open so that the line stays up between the program's runs. */
    slave = open(ptsname(master), O_RDWR | O_NOCTTY);
    if (slave < 0 || tcgetattr(slave, &t)) {
        perror("device: pseudo-terminal");
        return 1;
    }
    cfmakeraw(&t);
    tcsetattr(slave, TCSANOW, &t);
    snprintf(link_path, sizeof link_path, "/dev/%s", port);
    unlink(link_path);
    if (symlink(ptsname(master), link_path)) {
        perror(link_path);
        return 1;
    }
    signal(SIGTERM, stop);
    signal(SIGINT, stop);
    signal(SIGHUP, stop);
    setvbuf(stdout, NULL, _IOLBF, 0);
    printf("device: %s -> %s, S/N %.6s\n", link_path, ptsname(master), (char *)sn);
    for (;;) {
        if (!probed)
            while (get_byte(-1) != DEVICE_ID)
                ;
        probed = session();
    }
}
