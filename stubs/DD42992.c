/*
 * Stand-in for DD42992.dll, the library of the ARINC 429 card, which this machine does not have. It
 * holds only the functions that DDCARINC429 calls, with the signatures of its DllImports, and
 * simulates a card with 2 transmit and 2 receive channels:
 * - transmit channel n is wired to receive channel n: a word sent once (LoadTxQueueOne) or every
 *   frequency milliseconds (AddRepeated, until DelRepeated) reaches the FIFO host buffer of the
 *   receiver while that receiver and its host buffer are enabled, with its time stamp;
 * - ReadRxHostBuffer hands out the received words, oldest first;
 * - the self tests write and read back simulated registers and memory.
 * Built by src/arinc_1553_CSharpGUI.csproj with gcc into libDD42992.so beside the program.
 */
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define NUM_CARDS 4
#define NUM_CHANNELS 2
#define HBUF_SIZE 4096          /* words the host buffer of a receiver holds */
#define MAX_REPEATED 64

/* Error codes of this stand-in */
#define ERR_SUCCESS    0
#define ERR_CARD      -1        /* no such card number */
#define ERR_OPEN      -2        /* card already open */
#define ERR_NOT_OPEN  -3        /* card not open */
#define ERR_CHANNEL   -4        /* no such channel */
#define ERR_PARAM     -5        /* setting out of range */
#define ERR_NO_HBUF   -6        /* FIFO host buffer not installed */
#define ERR_NOT_FOUND -7        /* no repeated word with this label and SDI */
#define ERR_FULL      -8        /* no room for another repeated word */

typedef struct {
    uint16_t wResult;
    uint32_t dwExpData, dwActData, dwAceAddr, dwCount;
} TESTRESULT_429;

typedef struct {
    uint32_t u32Data, u32StampHigh, u32StampLow;
} RX_HBUF_MESSAGE;

typedef struct {
    uint8_t bTx, bRx, reserved[14];
} CHANCOUNT_t;

typedef struct {
    int tx_enabled, tx_speed;
    int rx_enabled, rx_speed, rx_parity, rx_mode, filter, stamp, hbuf_enabled;
    RX_HBUF_MESSAGE hbuf[HBUF_SIZE];
    unsigned first, count;
} CHANNEL;

typedef struct {
    int used;
    short tx;
    uint32_t word;
    long period_ms;
    struct timespec next;
} REPEATED;

typedef struct {
    int open, fifo_installed, stop;
    uint8_t stamp_rollover, stamp_resolution;
    struct timespec stamp_zero;
    CHANNEL channels[NUM_CHANNELS + 1];     /* channels are numbered from 1 */
    REPEATED repeated[MAX_REPEATED];
    pthread_t scheduler;
    uint32_t regs[16], mem[65536];
} CARD;

static CARD cards[NUM_CARDS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static short get_card(short n, CARD **c)
{
    if (n < 0 || n >= NUM_CARDS) return ERR_CARD;
    *c = &cards[n];
    return (*c)->open ? ERR_SUCCESS : ERR_NOT_OPEN;
}

/* Channel ch of the open card n */
static short get_channel(short n, short ch, CHANNEL **channel)
{
    CARD *c;
    short result = get_card(n, &c);
    if (!result && (ch < 1 || ch > NUM_CHANNELS)) result = ERR_CHANNEL;
    if (!result) *channel = &c->channels[ch];
    return result;
}

static uint64_t elapsed_ns(const struct timespec *since)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint64_t)(now.tv_sec - since->tv_sec) * 1000000000u + now.tv_nsec - since->tv_nsec;
}

/* Puts a word sent on transmitter tx into the host buffer of receiver tx. Called with the lock. */
static void send_word(CARD *c, short tx, uint32_t word)
{
    /* Nanoseconds per count by the TimeStampResolution codes, bits by the TimeStampRollover codes */
    static const uint32_t stamp_ns[] = { 64000, 32000, 16000, 8000, 4000, 2000, 1000, 500000, 100000 };
    static const int stamp_bits[] = { 16, 17, 18, 19, 20, 21, 22, 48 };
    CHANNEL *rx = &c->channels[tx];
    if (!c->channels[tx].tx_enabled || !rx->rx_enabled || !rx->hbuf_enabled || !c->fifo_installed) return;
    uint64_t stamp = 0;
    if (rx->stamp) {
        stamp = elapsed_ns(&c->stamp_zero) / stamp_ns[c->stamp_resolution];
        stamp &= (1ULL << stamp_bits[c->stamp_rollover]) - 1;
    }
    if (rx->count == HBUF_SIZE) {
        rx->first = (rx->first + 1) % HBUF_SIZE;
        rx->count--;
    }
    RX_HBUF_MESSAGE m = { word, (uint32_t)(stamp >> 32), (uint32_t)stamp };
    rx->hbuf[(rx->first + rx->count) % HBUF_SIZE] = m;
    rx->count++;
}

/* Sends the repeated words when they are due */
static void *scheduler(void *arg)
{
    CARD *c = arg;
    struct timespec now;
    pthread_mutex_lock(&lock);
    while (!c->stop) {
        clock_gettime(CLOCK_MONOTONIC, &now);
        for (int i = 0; i < MAX_REPEATED; i++) {
            REPEATED *r = &c->repeated[i];
            if (r->used && (now.tv_sec > r->next.tv_sec || (now.tv_sec == r->next.tv_sec && now.tv_nsec >= r->next.tv_nsec))) {
                send_word(c, r->tx, r->word);
                r->next.tv_nsec += r->period_ms * 1000000L;
                r->next.tv_sec += r->next.tv_nsec / 1000000000L;
                r->next.tv_nsec %= 1000000000L;
            }
        }
        pthread_mutex_unlock(&lock);
        usleep(1000);
        pthread_mutex_lock(&lock);
    }
    pthread_mutex_unlock(&lock);
    return NULL;
}

/* ------------------------------ the card ------------------------------ */

short InitCard(short n)
{
    if (n < 0 || n >= NUM_CARDS) return ERR_CARD;
    CARD *c = &cards[n];
    pthread_mutex_lock(&lock);
    short result = c->open ? ERR_OPEN : ERR_SUCCESS;
    if (!result) {
        memset(c, 0, sizeof *c);
        c->open = 1;
        clock_gettime(CLOCK_MONOTONIC, &c->stamp_zero);
        pthread_create(&c->scheduler, NULL, scheduler, c);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

short FreeCard(short n)
{
    CARD *c;
    short result = get_card(n, &c);
    if (result) return result;
    pthread_mutex_lock(&lock);
    c->stop = 1;
    c->open = 0;
    pthread_mutex_unlock(&lock);
    pthread_join(c->scheduler, NULL);
    return ERR_SUCCESS;
}

short GetChannelCount(short n, CHANCOUNT_t *count)
{
    CARD *c;
    short result = get_card(n, &c);
    memset(count, 0, sizeof *count);
    if (!result) count->bTx = count->bRx = NUM_CHANNELS;
    return result;
}

short ConfigTimeStamp(short n, uint8_t format, uint8_t rollover, uint8_t resolution)
{
    CARD *c;
    short result = get_card(n, &c);
    if (!result && (format > 5 || rollover > 7 || resolution > 8)) result = ERR_PARAM;
    if (!result) {
        c->stamp_rollover = rollover;
        c->stamp_resolution = resolution;
    }
    return result;
}

short ResetTimeStamp(short n)
{
    CARD *c;
    short result = get_card(n, &c);
    if (!result) clock_gettime(CLOCK_MONOTONIC, &c->stamp_zero);
    return result;
}

short InstallFifoRxHostBuffer(short n, uint32_t reserved)
{
    CARD *c;
    short result = get_card(n, &c);
    if (!result) c->fifo_installed = 1;
    return result;
}

short UninstallFifoRxHostBuffer(short n)
{
    CARD *c;
    short result = get_card(n, &c);
    if (!result) c->fifo_installed = 0;
    return result;
}

/* Stores value in the field of channel ch of card n when it is not above max */
static short set_channel(short n, short ch, size_t field, short value, short max)
{
    CHANNEL *channel;
    short result = get_channel(n, ch, &channel);
    if (!result && (value < 0 || value > max)) result = ERR_PARAM;
    if (!result) {
        pthread_mutex_lock(&lock);
        *(int *)((char *)channel + field) = value;
        pthread_mutex_unlock(&lock);
    }
    return result;
}

short EnableTx(short n, short tx, short enable) { return set_channel(n, tx, offsetof(CHANNEL, tx_enabled), enable, 1); }
short SetTxSpeed(short n, short tx, short speed) { return set_channel(n, tx, offsetof(CHANNEL, tx_speed), speed, 2); }
short SetRxChannelSpeed(short n, short rx, short speed) { return set_channel(n, rx, offsetof(CHANNEL, rx_speed), speed, 2); }
short SetRxChannelParity(short n, short rx, short parity) { return set_channel(n, rx, offsetof(CHANNEL, rx_parity), parity, 2); }
short SetRxChannelMode(short n, short rx, short mode) { return set_channel(n, rx, offsetof(CHANNEL, rx_mode), mode, 1); }
short EnableFilter(short n, short rx, short enable) { return set_channel(n, rx, offsetof(CHANNEL, filter), enable, 1); }
short EnableTimeStamp(short n, short rx, short enable) { return set_channel(n, rx, offsetof(CHANNEL, stamp), enable, 1); }
short EnableRx(short n, short rx, short enable) { return set_channel(n, rx, offsetof(CHANNEL, rx_enabled), enable, 1); }
short DisableRxHostBuffer(short n, short rx) { return set_channel(n, rx, offsetof(CHANNEL, hbuf_enabled), 0, 1); }

short EnableRxHostBuffer(short n, short rx, short reserved)
{
    CARD *c;
    short result = get_card(n, &c);
    if (!result && !c->fifo_installed) result = ERR_NO_HBUF;
    return result ? result : set_channel(n, rx, offsetof(CHANNEL, hbuf_enabled), 1, 1);
}

/* 1 when the receiver is enabled, else 0 */
short GetRxStatus(short n, short rx)
{
    CHANNEL *channel;
    short result = get_channel(n, rx, &channel);
    return result ? result : (short)channel->rx_enabled;
}

/* Disables the receiver and empties its host buffer */
short ResetRxChannel(short n, short rx)
{
    CHANNEL *channel;
    short result = get_channel(n, rx, &channel);
    if (!result) {
        pthread_mutex_lock(&lock);
        channel->rx_enabled = 0;
        channel->first = channel->count = 0;
        pthread_mutex_unlock(&lock);
    }
    return result;
}

/* Sends the word once; returns the number of words queued, 1 */
short LoadTxQueueOne(short n, short tx, uint32_t word)
{
    CHANNEL *channel;
    short result = get_channel(n, tx, &channel);
    if (result) return result;
    pthread_mutex_lock(&lock);
    send_word(&cards[n], tx, word);
    pthread_mutex_unlock(&lock);
    return 1;
}

/* Sends the word after offset milliseconds and then every frequency milliseconds */
short AddRepeated(short n, short tx, uint32_t word, short frequency, short offset)
{
    CHANNEL *channel;
    short result = get_channel(n, tx, &channel);
    if (!result && (frequency <= 0 || offset < 0)) result = ERR_PARAM;
    if (result) return result;
    pthread_mutex_lock(&lock);
    result = ERR_FULL;
    for (int i = 0; i < MAX_REPEATED && result; i++) {
        REPEATED *r = &cards[n].repeated[i];
        if (!r->used) {
            r->used = 1;
            r->tx = tx;
            r->word = word;
            r->period_ms = frequency;
            clock_gettime(CLOCK_MONOTONIC, &r->next);
            r->next.tv_nsec += offset * 1000000L;
            r->next.tv_sec += r->next.tv_nsec / 1000000000L;
            r->next.tv_nsec %= 1000000000L;
            result = ERR_SUCCESS;
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* Stops the repeated words of transmitter tx whose label and SDI (the low 10 bits) match */
short DelRepeated(short n, short tx, short label_sdi)
{
    CHANNEL *channel;
    short result = get_channel(n, tx, &channel);
    if (result) return result;
    pthread_mutex_lock(&lock);
    result = ERR_NOT_FOUND;
    for (int i = 0; i < MAX_REPEATED; i++) {
        REPEATED *r = &cards[n].repeated[i];
        if (r->used && r->tx == tx && (r->word & 0x3FF) == ((uint32_t)label_sdi & 0x3FF)) {
            r->used = 0;
            result = ERR_SUCCESS;
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* Up to max of the words received on rx, oldest first */
short ReadRxHostBuffer(short n, short rx, uint16_t max, uint16_t *read, RX_HBUF_MESSAGE *messages)
{
    CHANNEL *channel;
    short result = get_channel(n, rx, &channel);
    *read = 0;
    if (result) return result;
    pthread_mutex_lock(&lock);
    while (*read < max && channel->count) {
        messages[(*read)++] = channel->hbuf[channel->first];
        channel->first = (channel->first + 1) % HBUF_SIZE;
        channel->count--;
    }
    pthread_mutex_unlock(&lock);
    /* An empty read takes the time a read of the card takes, so a polling loop does not spin */
    if (!*read) usleep(1000);
    return ERR_SUCCESS;
}

/* ------------------------------ self tests ------------------------------ */

short dd429X_TestRegisters(short n, TESTRESULT_429 *test)
{
    static const uint32_t patterns[] = { 0x00000000, 0xFFFFFFFF, 0x55555555, 0xAAAAAAAA };
    CARD *c;
    short result = get_card(n, &c);
    memset(test, 0, sizeof *test);
    if (result) return result;
    volatile uint32_t *regs = c->regs;
    for (int p = 0; p < 4; p++) {
        for (int i = 0; i < 16; i++) regs[i] = patterns[p];
        for (int i = 0; i < 16 && !test->wResult; i++)
            if (regs[i] != patterns[p]) {
                test->wResult = 1;
                test->dwExpData = patterns[p];
                test->dwActData = regs[i];
                test->dwAceAddr = i;
            }
    }
    return ERR_SUCCESS;
}

short dd429X_TestMemory(short n, TESTRESULT_429 *test, uint32_t value)
{
    CARD *c;
    short result = get_card(n, &c);
    memset(test, 0, sizeof *test);
    if (result) return result;
    volatile uint32_t *mem = c->mem;
    for (int i = 0; i < 65536; i++) mem[i] = value;
    for (int i = 0; i < 65536 && !test->wResult; i++)
        if (mem[i] != value) {
            test->wResult = 1;
            test->dwExpData = value;
            test->dwActData = mem[i];
            test->dwAceAddr = i;
        }
    return ERR_SUCCESS;
}

void PrintErrorMsg(short error)
{
    static const char *texts[] = { "Success", "Invalid card number", "Card already initialized",
        "Card not initialized", "Invalid channel", "Invalid parameter", "FIFO host buffer not installed",
        "No repeated word with this label and SDI", "No room for another repeated word" };
    printf("%s\n", error <= 0 && error > -(short)(sizeof texts / sizeof texts[0]) ? texts[-error] : "Unknown error");
    fflush(stdout);
}
