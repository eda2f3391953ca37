/*
 * Stand-in for the Network Next library, written from its callers in 004_NetLib/src/NetworkNext:
 * the UDP socket under netcode. It carries datagrams directly over plain UDP on this machine and
 * reports no acceleration: only direct sessions open, route data (relays) is refused. next_init
 * neither resolves nor contacts the host it is given.
 */
#include "stub_net.h"

#define NEXT_OK 0
#define NEXT_ERROR -1

/* next_client_state's values, as NetworkNext.Native.ClientState numbers them. */
#define NEXT_CLIENT_READY 2
#define NEXT_CLIENT_DIRECT 6

typedef struct next_client_t next_client_t;
typedef struct next_server_t next_server_t;

typedef struct next_client_config_t
{
	void *context;
	void (*packet_received_callback)(next_client_t *client, void *context, const uint8_t *packet_data, int packet_bytes);
	float session_timeout_seconds;
	uint8_t direct_only;
	uint8_t measurement_only;
} next_client_config_t;

typedef struct next_server_config_t
{
	void *context;
	void (*packet_received_callback)(next_server_t *server, void *context, uint64_t session_id, stub_address_t *from, const uint8_t *packet_data, int packet_bytes);
	int max_sessions;
	float session_timeout_seconds;
	uint8_t public_key[32];
	uint8_t private_key[32];
} next_server_config_t;

struct next_client_t
{
	next_client_config_t config;
	int socket;
	int state;
	stub_address_t server_address;
	uint8_t buffer[STUB_MAX_DATAGRAM];
};

struct next_server_t
{
	next_server_config_t config;
	int socket;
	uint8_t buffer[STUB_MAX_DATAGRAM];
};

STUB_EXPORT int next_init(const char *hostname)
{
	(void)hostname;
	return NEXT_OK;
}

STUB_EXPORT void next_term(void)
{
}

STUB_EXPORT void next_set_log_level(int level)
{
	(void)level;
}

/* ---- server ---- */

STUB_EXPORT next_server_t *next_server_create(const next_server_config_t *config, const char *bind_address)
{
	stub_address_t address;
	next_server_t *server;
	int fd;
	if (!stub_address_parse(bind_address, &address) || (fd = stub_udp_open(&address)) < 0)
		return NULL;
	server = (next_server_t *)calloc(1, sizeof(next_server_t));
	if (!server)
	{
		close(fd);
		return NULL;
	}
	server->config = *config;
	server->socket = fd;
	return server;
}

STUB_EXPORT void next_server_destroy(next_server_t *server)
{
	if (!server)
		return;
	close(server->socket);
	free(server);
}

/* Hands every waiting datagram to the callback, with a session id drawn from the sender. */
STUB_EXPORT void next_server_update(next_server_t *server)
{
	stub_address_t from;
	int bytes;
	while ((bytes = stub_udp_receive(server->socket, &from, server->buffer, sizeof(server->buffer))) >= 0)
	{
		uint64_t session_id = ((uint64_t)stub_read_u32(from.ipv4) << 16) | from.port;
		if (bytes > 0 && server->config.packet_received_callback)
			server->config.packet_received_callback(server, server->config.context, session_id, &from, server->buffer, bytes);
	}
}

STUB_EXPORT int next_server_send_packet_to_address(next_server_t *server, const stub_address_t *to, const uint8_t *packet_data, int packet_bytes)
{
	return stub_udp_send(server->socket, to, packet_data, packet_bytes) == packet_bytes ? NEXT_OK : NEXT_ERROR;
}

/* ---- client ---- */

STUB_EXPORT next_client_t *next_client_create(const next_client_config_t *config)
{
	stub_address_t any;
	next_client_t *client;
	int fd;
	stub_address_parse("0.0.0.0:0", &any);
	if ((fd = stub_udp_open(&any)) < 0)
		return NULL;
	client = (next_client_t *)calloc(1, sizeof(next_client_t));
	if (!client)
	{
		close(fd);
		return NULL;
	}
	client->config = *config;
	client->socket = fd;
	client->state = NEXT_CLIENT_READY;
	return client;
}

STUB_EXPORT void next_client_destroy(next_client_t *client)
{
	if (!client)
		return;
	close(client->socket);
	free(client);
}

STUB_EXPORT void *next_client_mode(next_client_t *client, int mode)
{
	(void)client;
	(void)mode;
	return NULL;
}

/* Routes through relays need the relays; this stand-in has none. */
STUB_EXPORT int next_client_open_session(next_client_t *client, const uint8_t *route_data, int route_bytes)
{
	(void)client;
	(void)route_data;
	(void)route_bytes;
	return NEXT_ERROR;
}

STUB_EXPORT int next_client_open_session_direct(next_client_t *client, const char *server_address)
{
	stub_address_t address, from;
	if (!stub_address_parse(server_address, &address) || address.port == 0)
		return NEXT_ERROR;
	/* Datagrams left from an earlier session are not this session's. */
	while (stub_udp_receive(client->socket, &from, client->buffer, sizeof(client->buffer)) >= 0)
		;
	client->server_address = address;
	client->state = NEXT_CLIENT_DIRECT;
	return NEXT_OK;
}

/* Stops delivery; the server address stays, so what the client still sends (netcode's
   disconnect) goes out. */
STUB_EXPORT int next_client_close_session(next_client_t *client)
{
	client->state = NEXT_CLIENT_READY;
	return NEXT_OK;
}

/* Without a session there is nothing to read and no system call is made. */
STUB_EXPORT void next_client_update(next_client_t *client)
{
	stub_address_t from;
	int bytes;
	while (client->state == NEXT_CLIENT_DIRECT &&
		(bytes = stub_udp_receive(client->socket, &from, client->buffer, sizeof(client->buffer))) >= 0)
	{
		if (bytes > 0 && stub_address_equal(&from, &client->server_address) && client->config.packet_received_callback)
			client->config.packet_received_callback(client, client->config.context, client->buffer, bytes);
	}
}

STUB_EXPORT int next_client_send_packet(next_client_t *client, const uint8_t *packet_data, int packet_bytes)
{
	if (client->server_address.type == 0)
		return NEXT_ERROR;
	return stub_udp_send(client->socket, &client->server_address, packet_data, packet_bytes) == packet_bytes ? NEXT_OK : NEXT_ERROR;
}

/* The client's description for the other side: format 1, the direct-only flag (always set: no
   acceleration here) and the local port. */
STUB_EXPORT uint8_t *next_client_info_create(next_client_t *client, size_t *size)
{
	struct sockaddr_in local;
	socklen_t length = sizeof(local);
	uint8_t *info = (uint8_t *)malloc(4);
	if (!info)
		return NULL;
	memset(&local, 0, sizeof(local));
	getsockname(client->socket, (struct sockaddr *)&local, &length);
	info[0] = 1;
	info[1] = 1;
	stub_write_u16(info + 2, ntohs(local.sin_port));
	*size = 4;
	return info;
}

STUB_EXPORT void next_client_info_destroy(uint8_t *info)
{
	free(info);
}
