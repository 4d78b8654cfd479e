/* Stand-in for Windows' NETAPI32.DLL Netbios call, for Linux: carries out the three NCB
 * commands that GetMacAddressByNetBios sends (enumerate, reset, adapter status) from this
 * machine's real network interfaces. Built by netapi32.targets beside the program that loads it. */
#include <ifaddrs.h>
#include <net/if.h>
#include <netpacket/packet.h>
#include <string.h>
#include <sys/socket.h>

#define NRC_GOODRET 0x00
#define NRC_ILLCMD 0x03
#define NRC_BRIDGE 0x23 /* invalid LANA number */
#define MAX_LANA 254
#define ADAPTER_STATUS_SIZE 60

typedef struct {
    unsigned char ncb_command, ncb_retcode, ncb_lsn, ncb_num;
    unsigned char *ncb_buffer;
    unsigned short ncb_length;
    unsigned char ncb_callname[16], ncb_name[16];
    unsigned char ncb_rto, ncb_sto;
    void *ncb_post;
    unsigned char ncb_lana_num, ncb_cmd_cplt;
    unsigned char ncb_reserve[10];
    void *ncb_event;
} NCB;

/* Fills macs with the 6-byte addresses of the interfaces that have one, loopback left out;
 * the LANA number of each is its index. Returns the count. */
static int list_adapters(unsigned char macs[][6])
{
    struct ifaddrs *all, *ifa;
    int n = 0;
    if (getifaddrs(&all) != 0)
        return 0;
    for (ifa = all; ifa != NULL && n < MAX_LANA; ifa = ifa->ifa_next) {
        struct sockaddr_ll *ll = (struct sockaddr_ll *)ifa->ifa_addr;
        if (ll == NULL || ll->sll_family != AF_PACKET || (ifa->ifa_flags & IFF_LOOPBACK) || ll->sll_halen != 6)
            continue;
        memcpy(macs[n++], ll->sll_addr, 6);
    }
    freeifaddrs(all);
    return n;
}

static unsigned char run(NCB *ncb)
{
    unsigned char macs[MAX_LANA][6];
    int n = list_adapters(macs), len = ncb->ncb_length, i;
    switch (ncb->ncb_command) {
    case 0x37: /* NCBENUM: count byte, then the LANA numbers */
        if (len > 0)
            ncb->ncb_buffer[0] = (unsigned char)n;
        for (i = 0; i < n && i + 1 < len; i++)
            ncb->ncb_buffer[i + 1] = (unsigned char)i;
        return NRC_GOODRET;
    case 0x32: /* NCBRESET */
        return ncb->ncb_lana_num < n ? NRC_GOODRET : NRC_BRIDGE;
    case 0x33: /* NCBASTAT: the address heads an otherwise zero ADAPTER_STATUS */
        if (ncb->ncb_lana_num >= n)
            return NRC_BRIDGE;
        memset(ncb->ncb_buffer, 0, len < ADAPTER_STATUS_SIZE ? len : ADAPTER_STATUS_SIZE);
        memcpy(ncb->ncb_buffer, macs[ncb->ncb_lana_num], len < 6 ? len : 6);
        return NRC_GOODRET;
    default:
        return NRC_ILLCMD;
    }
}

unsigned char Netbios(NCB *ncb)
{
    unsigned char ret = run(ncb);
    ncb->ncb_retcode = ret;
    ncb->ncb_cmd_cplt = ret;
    return ret;
}
