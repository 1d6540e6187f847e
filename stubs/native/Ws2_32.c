/* Stand-in for Windows' Ws2_32.dll inet_addr (as 002 util/NetManager.cs declares it), built as
 * lib/libWs2_32.so: the dotted IPv4 address in network byte order (the forms inet_aton accepts, as
 * Windows' inet_addr does), INADDR_NONE (0xFFFFFFFF) when it is not an address. */
#include <arpa/inet.h>
#include <netinet/in.h>

unsigned int inet_addr(const char *cp)
{
    struct in_addr a;
    return cp && inet_aton(cp, &a) ? a.s_addr : INADDR_NONE;
}
