/*
 * Stand-in for the packet divert driver's user-mode library (WinDivert.dll), for Linux.
 * Built as libWinDivert.so, the name CalvoVan.Network.Divert's P/Invoke loads there.
 * Sniff mode only: hands over copies of this machine's real IP packets, read from a raw
 * AF_PACKET socket (root or CAP_NET_RAW), keeping those that match the filter. Loopback
 * packets are handed over once, as outbound, like the driver does.
 * Filter language subset: true false ip ipv6 tcp udp icmp icmpv6 inbound outbound loopback,
 * ip.SrcAddr ip.DstAddr ipv6.SrcAddr ipv6.DstAddr tcp.SrcPort tcp.DstPort udp.SrcPort
 * udp.DstPort compared with == or !=, joined by and/&& or/|| not/! and parentheses.
 */
#include <arpa/inet.h>
#include <ctype.h>
#include <errno.h>
#include <linux/filter.h>
#include <linux/if_packet.h>
#include <net/ethernet.h>
#include <net/if_arp.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

typedef struct { int64_t timestamp; uint32_t bits; uint32_t reserved; uint8_t data[64]; } divert_address;
typedef struct { int fd; volatile int shut; char *filter; } divert_handle;
typedef struct { int v6, proto, outbound, loopback, has_ports; uint8_t src[16], dst[16]; int sport, dport; } packet_info;
typedef struct { const char *s; const packet_info *p; int err; } cursor;

static void skip(cursor *c) { while (isspace((unsigned char)*c->s)) c->s++; }
static int sym(cursor *c, const char *t) { skip(c); size_t n = strlen(t); if (strncmp(c->s, t, n)) return 0; c->s += n; return 1; }
static int token(cursor *c, char *out, size_t size)
{
    skip(c);
    size_t n = 0;
    while ((isalnum((unsigned char)c->s[n]) || c->s[n] == '.' || c->s[n] == ':' || c->s[n] == '_') && n + 1 < size) { out[n] = c->s[n]; n++; }
    out[n] = 0;
    c->s += n;
    return n > 0;
}
static int word(cursor *c, const char *w)
{
    skip(c); size_t n = strlen(w);
    if (strncasecmp(c->s, w, n) || isalnum((unsigned char)c->s[n])) return 0;
    c->s += n; return 1;
}

static int expr(cursor *c);
static int field(cursor *c, const char *name)
{
    const packet_info *p = c->p;
    int eq = sym(c, "==") || sym(c, "=") ? 1 : sym(c, "!=") ? 0 : -1;
    char value[64];
    if (eq < 0 || !token(c, value, sizeof value)) { c->err = 1; return 0; }
    int v6 = !strncasecmp(name, "ipv6.", 5), match;
    if (!strcasecmp(name + (v6 ? 5 : 3), "SrcAddr") || !strcasecmp(name + (v6 ? 5 : 3), "DstAddr"))
    {
        uint8_t addr[16] = {0};
        if (strncasecmp(name, v6 ? "ipv6." : "ip.", v6 ? 5 : 3) || inet_pton(v6 ? AF_INET6 : AF_INET, value, addr) != 1) { c->err = 1; return 0; }
        if (p->v6 != v6) return 0;
        match = !memcmp(addr, tolower(name[v6 ? 5 : 3]) == 's' ? p->src : p->dst, v6 ? 16 : 4);
    }
    else
    {
        int proto = !strncasecmp(name, "tcp.", 4) ? 6 : !strncasecmp(name, "udp.", 4) ? 17 : 0;
        char *end; long port = strtol(value, &end, 10);
        if (!proto || *end || (strcasecmp(name + 4, "SrcPort") && strcasecmp(name + 4, "DstPort"))) { c->err = 1; return 0; }
        if (p->proto != proto || !p->has_ports) return 0;
        match = (tolower(name[4]) == 's' ? p->sport : p->dport) == port;
    }
    return eq ? match : !match;
}
static int atom(cursor *c)
{
    char name[32];
    const packet_info *p = c->p;
    if (sym(c, "(")) { int v = expr(c); if (!sym(c, ")")) c->err = 1; return v; }
    if (sym(c, "!") || word(c, "not")) return !atom(c);
    if (!token(c, name, sizeof name)) { c->err = 1; return 0; }
    if (!strcasecmp(name, "true")) return 1;
    if (!strcasecmp(name, "false")) return 0;
    if (!strcasecmp(name, "ip")) return !p->v6;
    if (!strcasecmp(name, "ipv6")) return p->v6;
    if (!strcasecmp(name, "tcp")) return p->proto == 6;
    if (!strcasecmp(name, "udp")) return p->proto == 17;
    if (!strcasecmp(name, "icmp")) return !p->v6 && p->proto == 1;
    if (!strcasecmp(name, "icmpv6")) return p->v6 && p->proto == 58;
    if (!strcasecmp(name, "outbound")) return p->outbound;
    if (!strcasecmp(name, "inbound")) return !p->outbound;
    if (!strcasecmp(name, "loopback")) return p->loopback;
    if (strchr(name, '.')) return field(c, name);
    c->err = 1;
    return 0;
}
static int term(cursor *c) { int v = atom(c); while (sym(c, "&&") || word(c, "and")) { int r = atom(c); v = v && r; } return v; }
static int expr(cursor *c) { int v = term(c); while (sym(c, "||") || word(c, "or")) { int r = term(c); v = v || r; } return v; }
static int matches(const char *filter, const packet_info *p, int *err)
{
    cursor c = { filter, p, 0 };
    int v = expr(&c);
    skip(&c);
    *err = c.err || *c.s;
    return v;
}

static int parse(const uint8_t *b, ssize_t n, packet_info *p)
{
    memset(p, 0, sizeof *p);
    int offset;
    if (n >= 20 && b[0] >> 4 == 4)
    {
        p->proto = b[9]; memcpy(p->src, b + 12, 4); memcpy(p->dst, b + 16, 4);
        offset = (b[0] & 15) * 4;
        if ((b[6] & 0x1F) || b[7]) return 1; /* a later fragment has no ports */
    }
    else if (n >= 40 && b[0] >> 4 == 6)
    {
        p->v6 = 1; p->proto = b[6]; memcpy(p->src, b + 8, 16); memcpy(p->dst, b + 24, 16);
        offset = 40;
    }
    else return 0;
    if ((p->proto == 6 || p->proto == 17) && n >= offset + 4)
    {
        p->has_ports = 1;
        p->sport = b[offset] << 8 | b[offset + 1];
        p->dport = b[offset + 2] << 8 | b[offset + 3];
    }
    return 1;
}

intptr_t WinDivertOpen(const char *filter, int layer, int16_t priority, uint64_t flags)
{
    (void)priority;
    packet_info none;
    int err = 1;
    memset(&none, 0, sizeof none);
    if (layer != 0 || !(flags & 1)) { errno = EOPNOTSUPP; return -1; } /* network layer, sniff mode only */
    if (filter) matches(filter, &none, &err);
    if (err) { errno = EINVAL; return -1; }
    int fd = socket(AF_PACKET, SOCK_DGRAM, htons(ETH_P_ALL));
    if (fd < 0) return -1;
    struct timeval wait = { 0, 200000 }; /* lets WinDivertShutdown end a waiting receive */
    setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &wait, sizeof wait);
    /* The driver filters before it queues; here every packet of the machine is queued, so a
       large queue, with loopback's inbound duplicates left in the kernel, keeps bulk traffic
       elsewhere from crowding out the matching packets. */
    int queue = 64 << 20;
    if (setsockopt(fd, SOL_SOCKET, SO_RCVBUFFORCE, &queue, sizeof queue)) setsockopt(fd, SOL_SOCKET, SO_RCVBUF, &queue, sizeof queue);
    struct sock_filter code[] = {
        BPF_STMT(BPF_LD | BPF_B | BPF_ABS, SKF_AD_OFF + SKF_AD_PKTTYPE),
        BPF_JUMP(BPF_JMP | BPF_JEQ | BPF_K, PACKET_OUTGOING, 2, 0),
        BPF_STMT(BPF_LD | BPF_H | BPF_ABS, SKF_AD_OFF + SKF_AD_HATYPE),
        BPF_JUMP(BPF_JMP | BPF_JEQ | BPF_K, ARPHRD_LOOPBACK, 1, 0),
        BPF_STMT(BPF_RET | BPF_K, 0xFFFFFFFF),
        BPF_STMT(BPF_RET | BPF_K, 0),
    };
    struct sock_fprog program = { sizeof code / sizeof *code, code };
    setsockopt(fd, SOL_SOCKET, SO_ATTACH_FILTER, &program, sizeof program);
    divert_handle *h = calloc(1, sizeof *h);
    h->fd = fd;
    h->filter = strdup(filter);
    return (intptr_t)h;
}

int WinDivertRecv(intptr_t handle, void *packet, unsigned length, unsigned *received, divert_address *address)
{
    divert_handle *h = (divert_handle *)handle;
    static __thread uint8_t buffer[65536];
    for (;;)
    {
        if (h->shut) { errno = ENODATA; return 0; }
        struct sockaddr_ll from;
        socklen_t size = sizeof from;
        ssize_t n = recvfrom(h->fd, buffer, sizeof buffer, 0, (struct sockaddr *)&from, &size);
        if (n < 0) { if (errno == EAGAIN || errno == EINTR) continue; return 0; }
        int loopback = from.sll_hatype == ARPHRD_LOOPBACK, err;
        if (loopback && from.sll_pkttype != PACKET_OUTGOING) continue;
        packet_info p;
        if (!parse(buffer, n, &p)) continue;
        p.outbound = from.sll_pkttype == PACKET_OUTGOING;
        p.loopback = loopback;
        if (!matches(h->filter, &p, &err)) continue;
        unsigned copied = (unsigned)n < length ? (unsigned)n : length;
        memcpy(packet, buffer, copied);
        if (received) *received = copied;
        if (address)
        {
            struct timespec now;
            clock_gettime(CLOCK_MONOTONIC, &now);
            memset(address, 0, sizeof *address);
            address->timestamp = (int64_t)now.tv_sec * 10000000 + now.tv_nsec / 100;
            address->bits = 1u << 16 | (unsigned)p.outbound << 17 | (unsigned)loopback << 18 | (unsigned)p.v6 << 20;
        }
        return 1;
    }
}

int WinDivertShutdown(intptr_t handle, int how) { (void)how; ((divert_handle *)handle)->shut = 1; return 1; }

int WinDivertClose(intptr_t handle)
{
    divert_handle *h = (divert_handle *)handle;
    close(h->fd);
    free(h->filter);
    free(h);
    return 1;
}
