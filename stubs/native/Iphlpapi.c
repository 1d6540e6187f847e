/* Stand-in for Windows' Iphlpapi.dll SendARP (as 002 util/NetManager.cs declares it), built as
 * lib/libIphlpapi.so. It gives the MAC of the local interface that holds the destination IPv4
 * address (network byte order, as inet_addr returns it), found with getifaddrs and SIOCGIFHWADDR;
 * there is no ARP to other hosts. Returns 0 (NO_ERROR) with *length = 6, or ERROR_BAD_NET_NAME (67)
 * when no local interface has the address, ERROR_INVALID_PARAMETER (87) on null buffers. */
#include <ifaddrs.h>
#include <net/if.h>
#include <netinet/in.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <unistd.h>

int SendARP(unsigned int dest, unsigned int host, unsigned char *mac, unsigned int *length)
{
    struct ifaddrs *list, *a;
    struct ifreq req;
    int ret = 67, fd;

    if (!mac || !length)
        return 87;
    if (getifaddrs(&list) != 0)
        return 67;
    for (a = list; a && ret != 0; a = a->ifa_next) {
        if (!a->ifa_addr || a->ifa_addr->sa_family != AF_INET
            || ((struct sockaddr_in *)a->ifa_addr)->sin_addr.s_addr != dest)
            continue;
        memset(&req, 0, sizeof req);
        strncpy(req.ifr_name, a->ifa_name, IFNAMSIZ - 1);
        fd = socket(AF_INET, SOCK_DGRAM, 0);
        if (fd >= 0 && ioctl(fd, SIOCGIFHWADDR, &req) == 0) {
            memcpy(mac, req.ifr_hwaddr.sa_data, *length < 6 ? *length : 6);
            *length = 6;
            ret = 0;
        }
        if (fd >= 0)
            close(fd);
    }
    freeifaddrs(list);
    return ret;
}
