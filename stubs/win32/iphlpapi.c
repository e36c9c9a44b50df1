/* Linux stand-in for the Windows DLL iphlpapi.dll (stubs/win32): GetExtendedTcpTable,
   GetExtendedUdpTable and GetIpNetTable in their Windows table layouts, filled from
   /proc/net/{tcp,tcp6,udp,udp6,arp}; owning pids come from the socket inodes under /proc/PID/fd. */
#include "win32.h"

#include <ctype.h>
#include <dirent.h>
#include <net/if.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <arpa/inet.h>
#include <fcntl.h>
#include <unistd.h>

#define WIN_AF_INET 2
#define WIN_AF_INET6 23
#define TCP_TABLE_OWNER_PID_ALL 5
#define UDP_TABLE_OWNER_PID 1

typedef struct {
    uint8_t local[16], remote[16];  /* network byte order */
    uint32_t lport, rport;          /* host order */
    uint32_t state, pid;
    unsigned long inode;
} sock_t;

/* Linux tcp_states.h (1..12) -> MIB_TCP_STATE. */
static const uint32_t tcp_state[13] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9, 4 };

/* The kernel prints each 32-bit word of an address as a host-order hex number. */
static void parse_addr(const char *hex, uint8_t *out, int words)
{
    char w[9] = { 0 };
    for (int i = 0; i < words; i++) {
        memcpy(w, hex + i * 8, 8);
        uint32_t v = (uint32_t)strtoul(w, NULL, 16);
        memcpy(out + i * 4, &v, 4);
    }
}

static int cmp_inode(const void *a, const void *b)
{
    unsigned long x = (*(sock_t *const *)a)->inode, y = (*(sock_t *const *)b)->inode;
    return x < y ? -1 : x > y;
}

/* Owning pid of each socket: the first process (lowest pid) holding an fd on its inode. */
static void find_pids(sock_t *rows, size_t n)
{
    sock_t **by = malloc(n * sizeof *by);
    if (!by) return;
    size_t m = 0;
    for (size_t i = 0; i < n; i++)
        if (rows[i].inode) by[m++] = &rows[i];
    qsort(by, m, sizeof *by, cmp_inode);
    DIR *proc = m ? opendir("/proc") : NULL;
    struct dirent *p;
    while (proc && (p = readdir(proc))) {
        if (!isdigit((unsigned char)p->d_name[0])) continue;
        char dir[64], link[64];
        snprintf(dir, sizeof dir, "/proc/%.20s/fd", p->d_name);
        DIR *fds = opendir(dir);
        if (!fds) continue;
        struct dirent *f;
        while ((f = readdir(fds))) {
            ssize_t len = readlinkat(dirfd(fds), f->d_name, link, sizeof link - 1);
            if (len < 9 || memcmp(link, "socket:[", 8)) continue;
            link[len] = 0;
            sock_t key = { .inode = strtoul(link + 8, NULL, 10) }, *pk = &key;
            sock_t **hit = bsearch(&pk, by, m, sizeof *by, cmp_inode);
            if (hit && !(*hit)->pid) (*hit)->pid = (uint32_t)atoi(p->d_name);
        }
        closedir(fds);
    }
    if (proc) closedir(proc);
    free(by);
}

/* Reads one of /proc/net/{tcp,tcp6,udp,udp6}; *n rows, caller frees. NULL on failure. */
static sock_t *read_sockets(const char *file, int v6, size_t *n)
{
    FILE *f = fopen(file, "r");
    *n = 0;
    if (!f) return NULL;
    size_t cap = 64;
    sock_t *rows = malloc(cap * sizeof *rows);
    char line[512], lhex[33], rhex[33];
    unsigned lport, rport, st;
    unsigned long inode;
    while (rows && fgets(line, sizeof line, f)) {              /* the header line doesn't scan */
        if (sscanf(line, " %*d: %32[0-9A-Fa-f]:%x %32[0-9A-Fa-f]:%x %x %*x:%*x %*x:%*x %*x %*u %*u %lu",
                   lhex, &lport, rhex, &rport, &st, &inode) != 6) continue;
        if (*n == cap) {
            sock_t *grown = realloc(rows, (cap *= 2) * sizeof *rows);
            if (!grown) { free(rows); rows = NULL; *n = 0; break; }
            rows = grown;
        }
        sock_t *r = &rows[(*n)++];
        memset(r, 0, sizeof *r);
        parse_addr(lhex, r->local, v6 ? 4 : 1);
        parse_addr(rhex, r->remote, v6 ? 4 : 1);
        r->lport = lport; r->rport = rport; r->inode = inode;
        r->state = st < 13 ? tcp_state[st] : 0;
    }
    fclose(f);
    if (rows) find_pids(rows, *n);
    return rows;
}

static int cmp_sock(const void *a, const void *b)
{
    const sock_t *x = a, *y = b;
    int c = memcmp(x->local, y->local, 16);
    if (!c) c = (x->lport > y->lport) - (x->lport < y->lport);
    if (!c) c = memcmp(x->remote, y->remote, 16);
    if (!c) c = (x->rport > y->rport) - (x->rport < y->rport);
    return c;
}

static void put32(uint8_t *p, uint32_t v) { memcpy(p, &v, 4); }
/* Windows keeps ports in network byte order in the low 16 bits of a DWORD. */
static void put_port(uint8_t *p, uint32_t port) { put32(p, htons((uint16_t)port)); }

static DWORD fill_table(void *table, DWORD *size, BOOL order, int tcp, DWORD af)
{
    if (!size || (af != WIN_AF_INET && af != WIN_AF_INET6)) return ERROR_INVALID_PARAMETER;
    int v6 = af == WIN_AF_INET6;
    const char *file = tcp ? (v6 ? "/proc/net/tcp6" : "/proc/net/tcp") : (v6 ? "/proc/net/udp6" : "/proc/net/udp");
    size_t n;
    sock_t *rows = read_sockets(file, v6, &n);
    /* No such file: that protocol family isn't there (IPv6 disabled), so the table is empty. */
    size_t rowlen = tcp ? (v6 ? 56 : 24) : (v6 ? 28 : 12);
    DWORD need = (DWORD)(4 + n * rowlen);
    if (!table || *size < need) { *size = need; free(rows); return ERROR_INSUFFICIENT_BUFFER; }
    if (order && n) qsort(rows, n, sizeof *rows, cmp_sock);

    uint8_t *out = table;
    put32(out, (uint32_t)n);
    for (size_t i = 0; i < n; i++) {
        uint8_t *row = out + 4 + i * rowlen;
        const sock_t *s = &rows[i];
        memset(row, 0, rowlen);
        if (!v6 && tcp) {           /* MIB_TCPROW_OWNER_PID */
            put32(row, s->state);
            memcpy(row + 4, s->local, 4); put_port(row + 8, s->lport);
            memcpy(row + 12, s->remote, 4); put_port(row + 16, s->rport);
            put32(row + 20, s->pid);
        } else if (!v6) {           /* MIB_UDPROW_OWNER_PID */
            memcpy(row, s->local, 4); put_port(row + 4, s->lport);
            put32(row + 8, s->pid);
        } else if (tcp) {           /* MIB_TCP6ROW_OWNER_PID (scope ids: 0, /proc doesn't give them) */
            memcpy(row, s->local, 16); put_port(row + 20, s->lport);
            memcpy(row + 24, s->remote, 16); put_port(row + 44, s->rport);
            put32(row + 48, s->state); put32(row + 52, s->pid);
        } else {                    /* MIB_UDP6ROW_OWNER_PID */
            memcpy(row, s->local, 16); put_port(row + 20, s->lport);
            put32(row + 24, s->pid);
        }
    }
    free(rows);
    return ERROR_SUCCESS;
}

EXPORT DWORD GetExtendedTcpTable(void *table, DWORD *size, BOOL order, DWORD af, int tableClass, DWORD reserved)
{
    (void)reserved;
    if (tableClass != TCP_TABLE_OWNER_PID_ALL) return ERROR_NOT_SUPPORTED;
    return fill_table(table, size, order, 1, af);
}

EXPORT DWORD GetExtendedUdpTable(void *table, DWORD *size, BOOL order, DWORD af, int tableClass, DWORD reserved)
{
    (void)reserved;
    if (tableClass != UDP_TABLE_OWNER_PID) return ERROR_NOT_SUPPORTED;
    return fill_table(table, size, order, 0, af);
}

typedef struct { uint32_t index, physLen; uint8_t phys[8]; uint32_t addr, type; } ipnetrow_t; /* MIB_IPNETROW */

static int cmp_ipnet(const void *a, const void *b)
{
    const ipnetrow_t *x = a, *y = b;
    int c = memcmp(&x->addr, &y->addr, 4);
    return c ? c : (x->index > y->index) - (x->index < y->index);
}

/* MIB_IPNETTABLE from /proc/net/arp: dwNumEntries, then 24-byte rows. */
EXPORT DWORD GetIpNetTable(void *table, DWORD *size, BOOL order)
{
    if (!size) return ERROR_INVALID_PARAMETER;
    FILE *f = fopen("/proc/net/arp", "r");
    if (!f) return ERROR_NOT_SUPPORTED;
    size_t n = 0, cap = 32;
    ipnetrow_t *rows = malloc(cap * sizeof *rows);
    char line[256], ip[64], mac[64], mask[64], dev[IF_NAMESIZE + 1];
    unsigned hwType, flags;
    while (rows && fgets(line, sizeof line, f)) {              /* the header line doesn't scan */
        if (sscanf(line, "%63s %x %x %63s %63s %16s", ip, &hwType, &flags, mac, mask, dev) != 6) continue;
        if (n == cap) {
            ipnetrow_t *grown = realloc(rows, (cap *= 2) * sizeof *rows);
            if (!grown) { free(rows); rows = NULL; break; }
            rows = grown;
        }
        ipnetrow_t *r = &rows[n];
        memset(r, 0, sizeof *r);
        if (inet_pton(AF_INET, ip, &r->addr) != 1) continue;
        for (char *p = mac; r->physLen < 8 && *p; r->physLen++) {
            r->phys[r->physLen] = (uint8_t)strtoul(p, &p, 16);
            if (*p == ':') p++;
        }
        r->index = if_nametoindex(dev);
        /* ATF_PERM -> static, ATF_COM -> dynamic, else still resolving: invalid */
        r->type = flags & 0x04 ? 4 : flags & 0x02 ? 3 : 2;
        n++;
    }
    fclose(f);
    if (!rows) return 8;                                            /* ERROR_NOT_ENOUGH_MEMORY */
    DWORD need = (DWORD)(4 + n * sizeof *rows);
    DWORD rc = ERROR_SUCCESS;
    if (n == 0) rc = ERROR_NO_DATA;
    else if (!table || *size < need) { *size = need; rc = ERROR_INSUFFICIENT_BUFFER; }
    else {
        if (order) qsort(rows, n, sizeof *rows, cmp_ipnet);
        put32(table, (uint32_t)n);
        memcpy((uint8_t *)table + 4, rows, n * sizeof *rows);
    }
    free(rows);
    return rc;
}
