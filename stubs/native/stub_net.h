/*
 * Shared by the three stand-ins in this folder (netcode-io, reliable-io and next), which replace
 * native libraries that no registry serves. It holds the address that next hands to netcode and
 * netcode hands back to next, address parsing (numbers only: nothing is ever resolved), plain UDP
 * sockets, the time a caller passes in, and little-endian field helpers.
 */
#ifndef STUB_NET_H
#define STUB_NET_H

#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <errno.h>
#include <fcntl.h>
#include <unistd.h>
#include <arpa/inet.h>
#include <netinet/in.h>
#include <sys/socket.h>

#define STUB_EXPORT __attribute__((visibility("default")))

/* The largest UDP datagram these stand-ins send or take. */
#define STUB_MAX_DATAGRAM 65507

typedef struct stub_address_t
{
	uint8_t type; /* 0: none, 1: IPv4 */
	uint8_t ipv4[4];
	uint16_t port;
} stub_address_t;

/* Parses "a.b.c.d:port" or "a.b.c.d" (port 0). Host names are refused, not resolved. */
static inline int stub_address_parse(const char *text, stub_address_t *address)
{
	char host[64];
	const char *colon;
	size_t length;
	struct in_addr in;

	memset(address, 0, sizeof(*address));
	if (!text)
		return 0;
	colon = strrchr(text, ':');
	length = colon ? (size_t)(colon - text) : strlen(text);
	if (length >= sizeof(host))
		return 0;
	memcpy(host, text, length);
	host[length] = '\0';
	if (inet_pton(AF_INET, host, &in) != 1)
		return 0;
	if (colon)
	{
		char *end;
		long port = strtol(colon + 1, &end, 10);
		if (end == colon + 1 || *end != '\0' || port < 0 || port > 65535)
			return 0;
		address->port = (uint16_t)port;
	}
	memcpy(address->ipv4, &in.s_addr, 4);
	address->type = 1;
	return 1;
}

static inline int stub_address_equal(const stub_address_t *a, const stub_address_t *b)
{
	return a->type == b->type && a->port == b->port && memcmp(a->ipv4, b->ipv4, 4) == 0;
}

static inline struct sockaddr_in stub_address_to_sockaddr(const stub_address_t *address)
{
	struct sockaddr_in sa;
	memset(&sa, 0, sizeof(sa));
	sa.sin_family = AF_INET;
	memcpy(&sa.sin_addr.s_addr, address->ipv4, 4);
	sa.sin_port = htons(address->port);
	return sa;
}

/* A non-blocking UDP socket bound to address; -1 when the address can't be bound (no address
   reuse, so a port in use is refused). */
static inline int stub_udp_open(const stub_address_t *address)
{
	struct sockaddr_in sa = stub_address_to_sockaddr(address);
	int buffer_size = 4 * 1024 * 1024;
	int fd = socket(AF_INET, SOCK_DGRAM, 0);
	if (fd < 0)
		return -1;
	setsockopt(fd, SOL_SOCKET, SO_RCVBUF, &buffer_size, sizeof(buffer_size));
	setsockopt(fd, SOL_SOCKET, SO_SNDBUF, &buffer_size, sizeof(buffer_size));
	if (bind(fd, (struct sockaddr *)&sa, sizeof(sa)) != 0 || fcntl(fd, F_SETFL, O_NONBLOCK) != 0)
	{
		close(fd);
		return -1;
	}
	return fd;
}

static inline int stub_udp_send(int fd, const stub_address_t *to, const uint8_t *data, int bytes)
{
	struct sockaddr_in sa = stub_address_to_sockaddr(to);
	if (fd < 0 || to->type != 1 || bytes < 0 || bytes > STUB_MAX_DATAGRAM)
		return -1;
	return (int)sendto(fd, data, (size_t)bytes, 0, (struct sockaddr *)&sa, sizeof(sa));
}

/* The next datagram waiting on the socket, or -1 when there is none. */
static inline int stub_udp_receive(int fd, stub_address_t *from, uint8_t *data, int capacity)
{
	struct sockaddr_in sa;
	socklen_t length = sizeof(sa);
	ssize_t bytes;
	do
	{
		bytes = recvfrom(fd, data, (size_t)capacity, 0, (struct sockaddr *)&sa, &length);
	} while (bytes < 0 && errno == EINTR);
	if (bytes < 0)
		return -1;
	memset(from, 0, sizeof(*from));
	from->type = 1;
	memcpy(from->ipv4, &sa.sin_addr.s_addr, 4);
	from->port = ntohs(sa.sin_port);
	return (int)bytes;
}

/* Callers pass their own clock, which may jump back (a game server restarts its clock for a new
   match); the local clock moves on by each forward step and stands still on a jump back. */
typedef struct stub_clock_t
{
	double now;
	double last_input;
} stub_clock_t;

static inline void stub_clock_start(stub_clock_t *clock, double time)
{
	clock->now = time;
	clock->last_input = time;
}

static inline void stub_clock_advance(stub_clock_t *clock, double time)
{
	if (time > clock->last_input)
		clock->now += time - clock->last_input;
	clock->last_input = time;
}

static inline void stub_write_u16(uint8_t *p, uint16_t v) { p[0] = (uint8_t)v; p[1] = (uint8_t)(v >> 8); }
static inline void stub_write_u32(uint8_t *p, uint32_t v) { stub_write_u16(p, (uint16_t)v); stub_write_u16(p + 2, (uint16_t)(v >> 16)); }
static inline void stub_write_u64(uint8_t *p, uint64_t v) { stub_write_u32(p, (uint32_t)v); stub_write_u32(p + 4, (uint32_t)(v >> 32)); }
static inline uint16_t stub_read_u16(const uint8_t *p) { return (uint16_t)(p[0] | (p[1] << 8)); }
static inline uint32_t stub_read_u32(const uint8_t *p) { return stub_read_u16(p) | ((uint32_t)stub_read_u16(p + 2) << 16); }
static inline uint64_t stub_read_u64(const uint8_t *p) { return stub_read_u32(p) | ((uint64_t)stub_read_u32(p + 4) << 32); }

#endif
