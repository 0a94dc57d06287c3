/*
 * Stand-in for emacepl.dll, the library of the MIL-STD-1553 bus-controller card, which this machine
 * does not have. It holds only the functions that DDC1553Node calls, with the signatures of its
 * DllImports, and simulates the card and its bus:
 * - a device number is opened in BC or test mode by aceInitialize and closed by aceFree;
 * - data blocks, messages, opcodes, frames and the host buffer are kept in tables of the device;
 * - aceBCStart runs the major frame in real time, one minor frame each minor frame time, and every
 *   transfer goes as a decoded record into the host buffer that aceBCGetHBufMsgDecoded reads;
 * - on the bus an RT answers at every address 0 to 30 except those listed in the environment
 *   variable EMACEPL_ABSENT_RTS (for example "5,9"); an RT keeps the words it receives, per
 *   subaddress, and sends them back when told to transmit from that subaddress;
 * - the self tests write and read back simulated registers and memory, and count a simulated time
 *   tag over its rollover.
 * Built by src/arinc_1553_CSharpGUI.csproj with gcc into libemacepl.so beside the program.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define NUM_DEVICES 4
#define MAX_ID 2048             /* data block, message, opcode and frame IDs are below this */
#define MAX_FRAME_OPCODES 100
#define HBUF_SIZE 4096          /* decoded records the host buffer holds */
#define MODE_WORDS 32           /* index of the mode code data words in the memory of an RT */

/* Error codes of this stand-in */
#define ERR_DEVICE   -1         /* no such device number */
#define ERR_OPEN     -2         /* device already open */
#define ERR_NOT_OPEN -3         /* device not open */
#define ERR_MODE     -4         /* device not open in bus-controller mode */
#define ERR_PARAM    -5         /* ID, size or code out of range */
#define ERR_NO_ID    -6         /* ID was not created */
#define ERR_RUNNING  -7         /* bus controller already running */
#define ERR_NO_HBUF  -8         /* host buffer not installed */

#define MODE_BC 1
#define OPCODE_XEQ 1
#define OPCODE_CAL 3
#define FRAME_MAJOR 0
#define BCCTRL_CHL_A 0x80

/* Block status word */
#define BSW_EOM    0x8000       /* end of message */
#define BSW_CHNL_B 0x2000       /* sent on bus B */
#define BSW_ERROR  0x1000       /* one of the error bits below is set */
static const struct { uint16_t bit; const char *code; } bsw_errors[] = {
    { 0x0800, "CMDER " }, { 0x0400, "RTRTC " }, { 0x0200, "NORES " }, { 0x0100, "INVWD " },
    { 0x0080, "INSYN " }, { 0x0040, "WDCNT " }, { 0x0020, "NOGAP " }, { 0x0010, "LPTST " },
    { 0x0008, "FORMT " }, { 0x0004, "ILCMD " }, { 0x0002, "RTRTG " } };
#define BSW_NORES 0x0200

typedef struct {
    uint16_t wType, wBlkSts, wTimeTag, wCmdWrd1, wCmdWrd2, wCmdWrd1Flg, wCmdWrd2Flg;
    uint16_t wStsWrd1, wStsWrd2, wStsWrd1Flg, wStsWrd2Flg, wWordCount, aDataWrds[32];
    uint16_t wBCCtrlWrd, wBCGapTime, wBCLoopBack1, wTimeTag2, wBCLoopBack1Flg, wTimeTag3;
} MSGSTRUCT;

typedef struct {
    uint16_t wResult, wExpData, wActData, wAceAddr, wCount;
} TESTRESULT;

enum { BC_TO_RT = 1, RT_TO_BC, RT_TO_RT, MODE };

typedef struct {
    int type;
    uint16_t rt, sa, wc, rt2, sa2, tr;  /* RT --> RT: rt, sa receive and rt2, sa2 transmit */
    uint32_t options;
    int16_t blk;
} MSG;

typedef struct { int created; uint16_t type; uint32_t param; } OPCODE;
typedef struct { int created; uint16_t type, count, time; int16_t ids[MAX_FRAME_OPCODES]; } FRAME;

typedef struct {
    int open, mode;
    uint32_t tick_ns;
    uint16_t retries, retry_bus1, retry_bus2;
    int blk_created[MAX_ID];
    uint16_t blk[MAX_ID][32];
    MSG msg[MAX_ID];
    OPCODE op[MAX_ID];
    FRAME frame[MAX_ID];
    int hbuf_installed;
    MSGSTRUCT hbuf[HBUF_SIZE];
    unsigned hbuf_first, hbuf_count;
    uint32_t lost;
    int absent[32];
    uint16_t rt_mem[32][MODE_WORDS + 1][32];
    int thread_started, stop;
    pthread_t thread;
    int16_t major;
    int32_t major_count;
    struct timespec start;
    uint16_t regs[16], mem[65536], tt_reg;
    int irq_enabled, irq_pending;
} DEVICE;

static DEVICE devices[NUM_DEVICES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* The open device of number n, in bus-controller mode when bc is set */
static short get_device(short n, int bc, DEVICE **d)
{
    if (n < 0 || n >= NUM_DEVICES) return ERR_DEVICE;
    *d = &devices[n];
    if (!(*d)->open) return ERR_NOT_OPEN;
    if (bc && (*d)->mode != MODE_BC) return ERR_MODE;
    return 0;
}

static int valid_id(int id) { return id > 0 && id < MAX_ID; }

static uint16_t command_word(int rt, int tr, int sa, int wc)
{
    return (uint16_t)((rt << 11) | (tr << 10) | (sa << 5) | (wc & 31));
}

/* ------------------------------ the bus ------------------------------ */

/* The status word of an RT that answers, or the no-response error of one that does not. A
 * broadcast reaches every RT and none answers. */
static int rt_status(DEVICE *d, MSGSTRUCT *r, int rt, int second)
{
    if (rt == 31) return 1;
    if (d->absent[rt]) {
        r->wBlkSts |= BSW_ERROR | BSW_NORES;
        return 0;
    }
    if (second) { r->wStsWrd2 = (uint16_t)(rt << 11); r->wStsWrd2Flg = 1; }
    else { r->wStsWrd1 = (uint16_t)(rt << 11); r->wStsWrd1Flg = 1; }
    return 1;
}

/* The RT (every present RT for 31) keeps the words at subaddress sa from word offset */
static void rt_store(DEVICE *d, int rt, int sa, int offset, const uint16_t *words, int count)
{
    for (int i = 0; i < 31; i++)
        if ((rt == 31 || rt == i) && !d->absent[i])
            memcpy(&d->rt_mem[i][sa][offset], words, count * sizeof(uint16_t));
}

static uint64_t elapsed_ns(const struct timespec *since)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint64_t)(now.tv_sec - since->tv_sec) * 1000000000u + now.tv_nsec - since->tv_nsec;
}

/* Sends one message on the bus and puts its record into the host buffer. Called with the lock. */
static void transfer(DEVICE *d, int16_t id)
{
    MSG *m = &d->msg[id];
    uint16_t *blk = d->blk[m->blk];
    int count = m->wc ? m->wc : 32;
    MSGSTRUCT r;
    memset(&r, 0, sizeof r);
    r.wBlkSts = BSW_EOM | ((m->options & BCCTRL_CHL_A) ? 0 : BSW_CHNL_B);
    r.wTimeTag = (uint16_t)(elapsed_ns(&d->start) / d->tick_ns);
    r.wBCCtrlWrd = (uint16_t)m->options;
    r.wCmdWrd1Flg = 1;

    switch (m->type) {
    case BC_TO_RT:
        r.wCmdWrd1 = command_word(m->rt, 0, m->sa, m->wc);
        memcpy(r.aDataWrds, blk, count * sizeof(uint16_t));
        r.wWordCount = count;
        if (rt_status(d, &r, m->rt, 0)) rt_store(d, m->rt, m->sa, 0, blk, count);
        break;
    case RT_TO_BC:
        r.wCmdWrd1 = command_word(m->rt, 1, m->sa, m->wc);
        if (rt_status(d, &r, m->rt, 0)) {
            memcpy(r.aDataWrds, d->rt_mem[m->rt][m->sa], count * sizeof(uint16_t));
            memcpy(blk, r.aDataWrds, count * sizeof(uint16_t));
            r.wWordCount = count;
        }
        break;
    case RT_TO_RT:
        r.wCmdWrd1 = command_word(m->rt, 0, m->sa, m->wc);
        r.wCmdWrd2 = command_word(m->rt2, 1, m->sa2, m->wc);
        r.wCmdWrd2Flg = 1;
        if (rt_status(d, &r, m->rt2, 0)) {
            memcpy(r.aDataWrds, d->rt_mem[m->rt2][m->sa2], count * sizeof(uint16_t));
            r.wWordCount = count;
            if (rt_status(d, &r, m->rt, 1)) rt_store(d, m->rt, m->sa, 0, r.aDataWrds, count);
        }
        break;
    case MODE:
        r.wCmdWrd1 = command_word(m->rt, m->tr, 0, m->wc);
        /* Mode codes 16 to 31 carry one data word: from the RT when T/R is 1, else from the BC */
        if (rt_status(d, &r, m->rt, 0) && (m->wc & 0x10)) {
            if (m->tr) blk[0] = d->rt_mem[m->rt][MODE_WORDS][m->wc];
            else rt_store(d, m->rt, MODE_WORDS, m->wc, blk, 1);
            r.aDataWrds[0] = blk[0];
            r.wWordCount = 1;
        }
        break;
    }

    if (d->hbuf_installed) {
        if (d->hbuf_count == HBUF_SIZE) {
            d->hbuf_first = (d->hbuf_first + 1) % HBUF_SIZE;
            d->hbuf_count--;
            d->lost++;
        }
        d->hbuf[(d->hbuf_first + d->hbuf_count) % HBUF_SIZE] = r;
        d->hbuf_count++;
    }
}

/* Runs the major frame: one minor frame (a CAL opcode) each minor frame time */
static void *bc_run(void *arg)
{
    DEVICE *d = arg;
    struct timespec next = d->start;
    for (int32_t n = 0; d->major_count < 0 || n < d->major_count; n++) {
        FRAME *major = &d->frame[d->major];
        for (int i = 0; i < major->count; i++) {
            pthread_mutex_lock(&lock);
            if (d->stop) {
                pthread_mutex_unlock(&lock);
                return NULL;
            }
            OPCODE *cal = &d->op[major->ids[i]];
            if (cal->type == OPCODE_CAL && valid_id(cal->param)) {
                FRAME *minor = &d->frame[cal->param];
                for (int j = 0; j < minor->count; j++) {
                    OPCODE *xeq = &d->op[minor->ids[j]];
                    if (xeq->type == OPCODE_XEQ) transfer(d, (int16_t)xeq->param);
                }
            }
            pthread_mutex_unlock(&lock);
            next.tv_nsec += major->time * 100000L;
            next.tv_sec += next.tv_nsec / 1000000000L;
            next.tv_nsec %= 1000000000L;
            clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
        }
    }
    return NULL;
}

static void stop_bc(DEVICE *d)
{
    pthread_mutex_lock(&lock);
    int started = d->thread_started;
    d->stop = 1;
    d->thread_started = 0;
    pthread_mutex_unlock(&lock);
    if (started) pthread_join(d->thread, NULL);
}

/* ------------------------------ the card ------------------------------ */

short aceInitialize(short n, uint16_t access, uint16_t mode, uint32_t mem_size, uint32_t reg_addr, uint32_t mem_addr)
{
    if (n < 0 || n >= NUM_DEVICES) return ERR_DEVICE;
    DEVICE *d = &devices[n];
    pthread_mutex_lock(&lock);
    short result = d->open ? ERR_OPEN : 0;
    if (!result) {
        memset(d, 0, sizeof *d);
        d->open = 1;
        d->mode = mode;
        d->tick_ns = 2000;
        char *p = getenv("EMACEPL_ABSENT_RTS");
        while (p && *p) {
            char *end;
            long rt = strtol(p, &end, 10);
            if (end != p && rt >= 0 && rt < 31) d->absent[rt] = 1;
            p = *end ? end + 1 : end;
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

short aceFree(short n)
{
    DEVICE *d;
    short result = get_device(n, 0, &d);
    if (result) return result;
    stop_bc(d);
    d->open = 0;
    return 0;
}

short aceSetTimeTagRes(short n, uint16_t code)
{
    /* Nanoseconds per tick by the ACE_TT_* codes; 0 for the test and external clocks */
    static const uint32_t tick_ns[] = { 2000, 4000, 8000, 16000, 32000, 64000, 0, 0, 1000, 500, 100, 0 };
    DEVICE *d;
    short result = get_device(n, 0, &d);
    if (!result && (code >= sizeof tick_ns / sizeof tick_ns[0] || !tick_ns[code])) result = ERR_PARAM;
    if (!result) d->tick_ns = tick_ns[code];
    return result;
}

short aceBCSetMsgRetry(short n, uint16_t retries, uint16_t bus1, uint16_t bus2, uint16_t reserved)
{
    DEVICE *d;
    short result = get_device(n, 1, &d);
    if (!result && retries > 2) result = ERR_PARAM;
    if (!result) {
        d->retries = retries;
        d->retry_bus1 = bus1;
        d->retry_bus2 = bus2;
    }
    return result;
}

short aceBCDataBlkCreate(short n, short id, uint16_t type, const uint16_t *buffer, uint16_t size)
{
    DEVICE *d;
    short result = get_device(n, 1, &d);
    if (!result && (!valid_id(id) || size > 32)) result = ERR_PARAM;
    if (!result) {
        pthread_mutex_lock(&lock);
        d->blk_created[id] = 1;
        memset(d->blk[id], 0, sizeof d->blk[id]);
        memcpy(d->blk[id], buffer, size * sizeof(uint16_t));
        pthread_mutex_unlock(&lock);
    }
    return result;
}

short aceBCDataBlkWrite(short n, short id, const uint16_t *buffer, uint16_t size, uint16_t offset)
{
    DEVICE *d;
    short result = get_device(n, 1, &d);
    if (!result && (!valid_id(id) || size + offset > 32)) result = ERR_PARAM;
    if (!result && !d->blk_created[id]) result = ERR_NO_ID;
    if (!result) {
        pthread_mutex_lock(&lock);
        memcpy(&d->blk[id][offset], buffer, size * sizeof(uint16_t));
        pthread_mutex_unlock(&lock);
    }
    return result;
}

static short create_msg(short n, short id, short blk, int type, uint16_t rt, uint16_t sa, uint16_t wc,
                        uint16_t rt2, uint16_t sa2, uint16_t tr, uint32_t options)
{
    DEVICE *d;
    short result = get_device(n, 1, &d);
    if (!result && (!valid_id(id) || !valid_id(blk) || rt > 31 || sa > 31 || wc > 32 || rt2 > 31 || sa2 > 31 || tr > 1))
        result = ERR_PARAM;
    if (!result && !d->blk_created[blk]) result = ERR_NO_ID;
    if (!result) {
        MSG m = { type, rt, sa, (uint16_t)(wc & 31), rt2, sa2, tr, options, blk };
        pthread_mutex_lock(&lock);
        d->msg[id] = m;
        pthread_mutex_unlock(&lock);
    }
    return result;
}

short aceBCMsgCreateBCtoRT(short n, short id, short blk, uint16_t rt, uint16_t sa, uint16_t wc, uint16_t gap, uint32_t options)
{
    return create_msg(n, id, blk, BC_TO_RT, rt, sa, wc, 0, 0, 0, options);
}

short aceBCMsgCreateBcst(short n, short id, short blk, uint16_t sa, uint16_t wc, uint16_t gap, uint32_t options)
{
    return create_msg(n, id, blk, BC_TO_RT, 31, sa, wc, 0, 0, 0, options);
}

short aceBCMsgCreateRTtoBC(short n, short id, short blk, uint16_t rt, uint16_t sa, uint16_t wc, uint16_t gap, uint32_t options)
{
    return create_msg(n, id, blk, RT_TO_BC, rt, sa, wc, 0, 0, 0, options);
}

short aceBCMsgCreateRTtoRT(short n, short id, short blk, uint16_t rt_rx, uint16_t sa_rx, uint16_t wc,
                           uint16_t rt_tx, uint16_t sa_tx, uint16_t gap, uint32_t options)
{
    return create_msg(n, id, blk, RT_TO_RT, rt_rx, sa_rx, wc, rt_tx, sa_tx, 0, options);
}

short aceBCMsgCreateBcstRTtoRT(short n, short id, short blk, uint16_t sa_rx, uint16_t wc, uint16_t rt_tx,
                               uint16_t sa_tx, uint16_t gap, uint32_t options)
{
    return create_msg(n, id, blk, RT_TO_RT, 31, sa_rx, wc, rt_tx, sa_tx, 0, options);
}

short aceBCMsgCreateMode(short n, short id, short blk, uint16_t rt, uint16_t tr, uint16_t mode_code, uint16_t gap, uint32_t options)
{
    return create_msg(n, id, blk, MODE, rt, 0, mode_code, 0, 0, tr, options);
}

short aceBCMsgCreateBcstMode(short n, short id, short blk, uint16_t tr, uint16_t mode_code, uint16_t gap, uint32_t options)
{
    return create_msg(n, id, blk, MODE, 31, 0, mode_code, 0, 0, tr, options);
}

short aceBCOpCodeCreate(short n, short id, uint16_t type, uint16_t condition, uint32_t param1, uint32_t param2, uint32_t reserved)
{
    DEVICE *d;
    short result = get_device(n, 1, &d);
    if (!result && (!valid_id(id) || !valid_id(param1))) result = ERR_PARAM;
    if (!result && type == OPCODE_XEQ && !d->msg[param1].type) result = ERR_NO_ID;
    if (!result) {
        pthread_mutex_lock(&lock);
        d->op[id].created = 1;
        d->op[id].type = type;
        d->op[id].param = param1;
        pthread_mutex_unlock(&lock);
    }
    return result;
}

short aceBCFrameCreate(short n, short id, uint16_t type, const int16_t *ids, uint16_t count, uint16_t time, uint16_t flags)
{
    DEVICE *d;
    short result = get_device(n, 1, &d);
    if (!result && (!valid_id(id) || count > MAX_FRAME_OPCODES)) result = ERR_PARAM;
    for (int i = 0; !result && i < count; i++)
        if (!valid_id(ids[i]) || !d->op[ids[i]].created) result = ERR_NO_ID;
    if (!result) {
        pthread_mutex_lock(&lock);
        FRAME *f = &d->frame[id];
        f->created = 1;
        f->type = type;
        f->count = count;
        f->time = time;
        memcpy(f->ids, ids, count * sizeof(int16_t));
        pthread_mutex_unlock(&lock);
    }
    return result;
}

short aceBCInstallHBuf(short n, uint32_t size)
{
    DEVICE *d;
    short result = get_device(n, 1, &d);
    if (!result) {
        pthread_mutex_lock(&lock);
        d->hbuf_installed = 1;
        d->hbuf_first = d->hbuf_count = d->lost = 0;
        pthread_mutex_unlock(&lock);
    }
    return result;
}

/* Runs the major frame count times; a count below 0 runs it until aceBCStop */
short aceBCStart(short n, short major, int32_t count)
{
    DEVICE *d;
    short result = get_device(n, 1, &d);
    if (!result && !valid_id(major)) result = ERR_PARAM;
    if (!result && (!d->frame[major].created || d->frame[major].type != FRAME_MAJOR)) result = ERR_NO_ID;
    if (!result && d->thread_started) result = ERR_RUNNING;
    if (!result) {
        d->major = major;
        d->major_count = count;
        d->stop = 0;
        clock_gettime(CLOCK_MONOTONIC, &d->start);
        d->thread_started = pthread_create(&d->thread, NULL, bc_run, d) == 0;
    }
    return result;
}

short aceBCStop(short n)
{
    DEVICE *d;
    short result = get_device(n, 1, &d);
    if (!result) stop_bc(d);
    return result;
}

/* The oldest record in the host buffer, with a count of 1, or a count of 0 when there is none */
short aceBCGetHBufMsgDecoded(short n, MSGSTRUCT *msg, uint32_t *count, uint32_t *lost, uint16_t location)
{
    DEVICE *d;
    short result = get_device(n, 1, &d);
    if (!result && !d->hbuf_installed) result = ERR_NO_HBUF;
    memset(msg, 0, sizeof *msg);
    *count = *lost = 0;
    if (result) return result;
    pthread_mutex_lock(&lock);
    if (d->hbuf_count) {
        *msg = d->hbuf[d->hbuf_first];
        d->hbuf_first = (d->hbuf_first + 1) % HBUF_SIZE;
        d->hbuf_count--;
        *count = 1;
    }
    *lost = d->lost;
    pthread_mutex_unlock(&lock);
    /* An empty read takes the time a read of the card takes, so a polling loop does not spin */
    if (!*count) usleep(1000);
    return 0;
}

const char *aceGetBSWErrString(uint16_t mode, uint16_t blk_sts)
{
    for (size_t i = 0; i < sizeof bsw_errors / sizeof bsw_errors[0]; i++)
        if (blk_sts & bsw_errors[i].bit) return bsw_errors[i].code;
    return "";
}

/* Writes the text of the error into the caller's buffer of size characters */
short aceErrorStr(short error, char *buffer, uint16_t size)
{
    static const char *texts[] = { "Success", "Invalid device number", "Device already initialized",
        "Device not initialized", "Device not in bus-controller mode", "Invalid parameter",
        "ID not created", "Bus controller already running", "Host buffer not installed" };
    snprintf(buffer, size, "%s", error <= 0 && error > -(short)(sizeof texts / sizeof texts[0]) ? texts[-error] : "Unknown error");
    return 0;
}

/* ------------------------------ self tests ------------------------------ */

short aceTestRegisters(short n, TESTRESULT *test)
{
    static const uint16_t patterns[] = { 0x0000, 0xFFFF, 0x5555, 0xAAAA };
    DEVICE *d;
    short result = get_device(n, 0, &d);
    memset(test, 0, sizeof *test);
    if (result) return result;
    volatile uint16_t *regs = d->regs;
    for (int p = 0; p < 4; p++) {
        for (int i = 0; i < 16; i++) regs[i] = patterns[p];
        for (int i = 0; i < 16 && !test->wResult; i++)
            if (regs[i] != patterns[p]) {
                test->wResult = 1;
                test->wExpData = patterns[p];
                test->wActData = regs[i];
                test->wAceAddr = i;
            }
    }
    return 0;
}

short aceTestMemory(short n, TESTRESULT *test, uint16_t value)
{
    DEVICE *d;
    short result = get_device(n, 0, &d);
    memset(test, 0, sizeof *test);
    if (result) return result;
    volatile uint16_t *mem = d->mem;
    for (int i = 0; i < 65536; i++) mem[i] = value;
    for (int i = 0; i < 65536 && !test->wResult; i++)
        if (mem[i] != value) {
            test->wResult = 1;
            test->wExpData = value;
            test->wActData = mem[i];
            test->wAceAddr = (uint16_t)i;
        }
    return 0;
}

/* Counts the time tag over its rollover with the rollover interrupt enabled. wCount bit 0: no
 * rollover, bit 1: no interrupt. */
short aceTestIrqs(short n, TESTRESULT *test)
{
    DEVICE *d;
    short result = get_device(n, 0, &d);
    int rolled = 0;
    memset(test, 0, sizeof *test);
    if (result) return result;
    d->tt_reg = 0xFFF0;
    d->irq_enabled = 1;
    d->irq_pending = 0;
    for (int i = 0; i < 32; i++) {
        if (++d->tt_reg == 0) {
            rolled = 1;
            if (d->irq_enabled) d->irq_pending = 1;
        }
    }
    test->wCount = (rolled ? 0 : 1) | (d->irq_pending ? 0 : 2);
    test->wResult = test->wCount != 0;
    return 0;
}
