/*
 * Stand-in for the netcode-io library, written from its callers in 004_NetLib/src/NetCode/IO, in
 * the one mode 004 uses: send and receive overridden, so next carries the datagrams and this
 * library opens no socket. It writes and checks connect tokens, gives clients slots, sends
 * keep-alives, times out, disconnects, and reports the client states NetCode.IO.Client reads.
 * A token is checked with a keyed hash of its bytes, not encrypted: fit for this machine only.
 *
 * Packet: [u8 type][u64 sequence][body]. A request's body is the connect token, a payload's the
 * caller's bytes; the other packets have none.
 */
#include <stddef.h>
#include <time.h>
#include "stub_net.h"

#define NETCODE_OK 1
#define NETCODE_ERROR 0

#define NETCODE_KEY_BYTES 32
#define NETCODE_CONNECT_TOKEN_BYTES 2048
#define NETCODE_USER_DATA_BYTES 256
#define NETCODE_MAX_SERVERS 32
#define NETCODE_MAX_CLIENTS 256
#define NETCODE_HEADER_BYTES 9
#define NETCODE_MAX_PAYLOAD_BYTES 65000
#define NETCODE_QUEUE_SIZE 256
#define NETCODE_SEND_INTERVAL 0.1
#define NETCODE_DISCONNECT_REPEATS 3

enum { PACKET_REQUEST = 1, PACKET_DENIED, PACKET_ACCEPT, PACKET_KEEPALIVE, PACKET_PAYLOAD, PACKET_DISCONNECT };

/* NetCode.IO.Client.ClientState */
enum
{
	STATE_TOKEN_EXPIRED = -6,
	STATE_INVALID_TOKEN = -5,
	STATE_TIMED_OUT = -4,
	STATE_REQUEST_TIMED_OUT = -2,
	STATE_DENIED = -1,
	STATE_DISCONNECTED = 0,
	STATE_SENDING_REQUEST = 1,
	STATE_CONNECTED = 3
};

/* Connect token layout; every field little-endian, the hash covers the bytes before it. */
#define TOKEN_MAGIC "CTOKEN01"
#define TOKEN_PROTOCOL 8
#define TOKEN_CREATED 16
#define TOKEN_EXPIRES 24
#define TOKEN_TIMEOUT 32
#define TOKEN_CLIENT_ID 36
#define TOKEN_NUM_SERVERS 44
#define TOKEN_PUBLIC 48
#define TOKEN_INTERNAL (TOKEN_PUBLIC + NETCODE_MAX_SERVERS * 6)
#define TOKEN_USER_DATA (TOKEN_INTERNAL + NETCODE_MAX_SERVERS * 6)
#define TOKEN_HASH (TOKEN_USER_DATA + NETCODE_USER_DATA_BYTES)

typedef void (*send_override_t)(void *context, stub_address_t *address, const uint8_t *packet_data, int packet_bytes);
typedef int (*receive_override_t)(void *context, stub_address_t *address, uint8_t *packet_data, int packet_bytes);

typedef struct netcode_server_config_t
{
	uint64_t protocol_id;
	uint8_t private_key[NETCODE_KEY_BYTES];
	void *allocator_context;
	void *allocate_function;
	void *free_function;
	void *network_simulator;
	void *callback_context;
	void *connect_disconnect_callback;
	void *send_loopback_packet_callback;
	int override_send_and_receive;
	send_override_t send_packet_override;
	receive_override_t receive_packet_override; /* never called: packets come in by process_packet */
} netcode_server_config_t;

typedef struct netcode_client_config_t
{
	void *allocator_context;
	void *allocate_function;
	void *free_function;
	void *network_simulator;
	void *callback_context;
	void *state_change_callback;
	void *send_loopback_packet_callback;
	int override_send_and_receive;
	send_override_t send_packet_override;
	receive_override_t receive_packet_override;
} netcode_client_config_t;

/* Received payloads, each in its own allocation, so one stays valid after its slot is gone. */
typedef struct queued_packet_t
{
	uint64_t sequence;
	int bytes;
	uint8_t data[];
} queued_packet_t;

typedef struct packet_queue_t
{
	queued_packet_t *packets[NETCODE_QUEUE_SIZE];
	int head;
	int count;
} packet_queue_t;

typedef struct netcode_client_t
{
	netcode_client_config_t config;
	stub_address_t server_address;
	stub_clock_t clock;
	int state;
	uint8_t token[NETCODE_CONNECT_TOKEN_BYTES];
	double timeout;
	double connect_time;
	double last_send_time;
	double last_receive_time;
	uint64_t sequence;
	packet_queue_t queue;
	uint8_t buffer[NETCODE_HEADER_BYTES + NETCODE_MAX_PAYLOAD_BYTES];
} netcode_client_t;

typedef struct client_slot_t
{
	int connected;
	uint64_t client_id;
	stub_address_t address;
	double timeout;
	double last_send_time;
	double last_receive_time;
	uint64_t sequence;
	packet_queue_t queue;
} client_slot_t;

typedef struct netcode_server_t
{
	netcode_server_config_t config;
	stub_address_t address;
	stub_clock_t clock;
	int running;
	int max_clients;
	client_slot_t slots[NETCODE_MAX_CLIENTS];
	uint8_t buffer[NETCODE_HEADER_BYTES + NETCODE_MAX_PAYLOAD_BYTES];
} netcode_server_t;

static void (*printf_function)(const char *message);
static int log_level;

static void log_error(const char *message)
{
	if (log_level >= 1 && printf_function)
		printf_function(message);
}

/* ---- helpers ---- */

static uint64_t token_hash(const uint8_t *key, const uint8_t *data, int bytes)
{
	uint64_t hash = 14695981039346656037ULL;
	int i;
	for (i = 0; i < NETCODE_KEY_BYTES; ++i)
		hash = (hash ^ key[i]) * 1099511628211ULL;
	for (i = 0; i < bytes; ++i)
		hash = (hash ^ data[i]) * 1099511628211ULL;
	for (i = 0; i < NETCODE_KEY_BYTES; ++i)
		hash = (hash ^ key[i]) * 1099511628211ULL;
	return hash ^ (hash >> 29);
}

static void write_address(uint8_t *p, const stub_address_t *address)
{
	memcpy(p, address->ipv4, 4);
	stub_write_u16(p + 4, address->port);
}

static stub_address_t read_address(const uint8_t *p)
{
	stub_address_t address;
	address.type = 1;
	memcpy(address.ipv4, p, 4);
	address.port = stub_read_u16(p + 4);
	return address;
}

static void send_packet(send_override_t send, void *context, stub_address_t *to, uint8_t *buffer, int type, uint64_t sequence, const uint8_t *body, int body_bytes)
{
	buffer[0] = (uint8_t)type;
	stub_write_u64(buffer + 1, sequence);
	if (body_bytes > 0)
		memcpy(buffer + NETCODE_HEADER_BYTES, body, (size_t)body_bytes);
	send(context, to, buffer, NETCODE_HEADER_BYTES + body_bytes);
}

static void queue_push(packet_queue_t *queue, uint64_t sequence, const uint8_t *data, int bytes)
{
	queued_packet_t *packet;
	if (queue->count == NETCODE_QUEUE_SIZE)
		return;
	packet = (queued_packet_t *)malloc(sizeof(queued_packet_t) + (size_t)bytes);
	if (!packet)
		return;
	packet->sequence = sequence;
	packet->bytes = bytes;
	memcpy(packet->data, data, (size_t)bytes);
	queue->packets[(queue->head + queue->count) % NETCODE_QUEUE_SIZE] = packet;
	queue->count++;
}

static uint8_t *queue_pop(packet_queue_t *queue, int *bytes, uint64_t *sequence)
{
	queued_packet_t *packet;
	if (queue->count == 0)
		return NULL;
	packet = queue->packets[queue->head];
	queue->head = (queue->head + 1) % NETCODE_QUEUE_SIZE;
	queue->count--;
	*bytes = packet->bytes;
	*sequence = packet->sequence;
	return packet->data;
}

static void free_packet(void *packet_data)
{
	if (packet_data)
		free((uint8_t *)packet_data - offsetof(queued_packet_t, data));
}

static void queue_clear(packet_queue_t *queue)
{
	int bytes;
	uint64_t sequence;
	uint8_t *data;
	while ((data = queue_pop(queue, &bytes, &sequence)) != NULL)
		free_packet(data);
	queue->head = 0;
}

/* ---- library ---- */

STUB_EXPORT int netcode_init(void)
{
	return NETCODE_OK;
}

STUB_EXPORT void netcode_term(void)
{
}

STUB_EXPORT void netcode_log_level(int level)
{
	log_level = level;
}

STUB_EXPORT void netcode_set_printf_function(void (*function)(const char *message))
{
	printf_function = function;
}

/* ---- connect tokens ---- */

STUB_EXPORT int netcode_generate_connect_token(int num_server_addresses, const char **public_server_addresses, const char **internal_server_addresses,
	int expire_seconds, int timeout_seconds, uint64_t client_id, uint64_t protocol_id, const uint8_t *private_key, const uint8_t *user_data, uint8_t *connect_token)
{
	uint64_t now = (uint64_t)time(NULL);
	int i;
	if (num_server_addresses < 1 || num_server_addresses > NETCODE_MAX_SERVERS)
		return NETCODE_ERROR;
	memset(connect_token, 0, NETCODE_CONNECT_TOKEN_BYTES);
	for (i = 0; i < num_server_addresses; ++i)
	{
		stub_address_t public_address, internal_address;
		if (!stub_address_parse(public_server_addresses[i], &public_address) || !stub_address_parse(internal_server_addresses[i], &internal_address))
			return NETCODE_ERROR;
		write_address(connect_token + TOKEN_PUBLIC + i * 6, &public_address);
		write_address(connect_token + TOKEN_INTERNAL + i * 6, &internal_address);
	}
	memcpy(connect_token, TOKEN_MAGIC, 8);
	stub_write_u64(connect_token + TOKEN_PROTOCOL, protocol_id);
	stub_write_u64(connect_token + TOKEN_CREATED, now);
	stub_write_u64(connect_token + TOKEN_EXPIRES, expire_seconds < 0 ? UINT64_MAX : now + (uint64_t)expire_seconds);
	stub_write_u32(connect_token + TOKEN_TIMEOUT, (uint32_t)timeout_seconds);
	stub_write_u64(connect_token + TOKEN_CLIENT_ID, client_id);
	stub_write_u32(connect_token + TOKEN_NUM_SERVERS, (uint32_t)num_server_addresses);
	memcpy(connect_token + TOKEN_USER_DATA, user_data, NETCODE_USER_DATA_BYTES);
	stub_write_u64(connect_token + TOKEN_HASH, token_hash(private_key, connect_token, TOKEN_HASH));
	return NETCODE_OK;
}

static int token_expired(const uint8_t *token)
{
	return (uint64_t)time(NULL) > stub_read_u64(token + TOKEN_EXPIRES);
}

static int token_servers(const uint8_t *token)
{
	uint32_t count = stub_read_u32(token + TOKEN_NUM_SERVERS);
	return count >= 1 && count <= NETCODE_MAX_SERVERS ? (int)count : 0;
}

/* A negative timeout never times out. */
static double token_timeout(const uint8_t *token)
{
	int32_t seconds = (int32_t)stub_read_u32(token + TOKEN_TIMEOUT);
	return seconds < 0 ? -1.0 : (double)seconds;
}

/* ---- server ---- */

STUB_EXPORT void netcode_default_server_config(netcode_server_config_t *config)
{
	memset(config, 0, sizeof(*config));
}

STUB_EXPORT netcode_server_t *netcode_server_create(const char *server_address, const netcode_server_config_t *config, double time)
{
	netcode_server_t *server;
	stub_address_t address;
	if (!config->override_send_and_receive || !config->send_packet_override || !stub_address_parse(server_address, &address))
		return NULL;
	server = (netcode_server_t *)calloc(1, sizeof(netcode_server_t));
	if (!server)
		return NULL;
	server->config = *config;
	server->address = address;
	stub_clock_start(&server->clock, time);
	return server;
}

static void server_send(netcode_server_t *server, client_slot_t *slot, int type, const uint8_t *body, int body_bytes)
{
	send_packet(server->config.send_packet_override, server->config.callback_context, &slot->address, server->buffer, type, slot->sequence++, body, body_bytes);
	slot->last_send_time = server->clock.now;
}

static void server_drop(client_slot_t *slot)
{
	queue_clear(&slot->queue);
	slot->connected = 0;
}

STUB_EXPORT void netcode_server_disconnect_client(netcode_server_t *server, int client_index)
{
	int i;
	client_slot_t *slot;
	if (client_index < 0 || client_index >= server->max_clients || !server->slots[client_index].connected)
		return;
	slot = &server->slots[client_index];
	for (i = 0; i < NETCODE_DISCONNECT_REPEATS; ++i)
		server_send(server, slot, PACKET_DISCONNECT, NULL, 0);
	server_drop(slot);
}

STUB_EXPORT void netcode_server_stop(netcode_server_t *server)
{
	int i;
	for (i = 0; i < server->max_clients; ++i)
		netcode_server_disconnect_client(server, i);
	server->running = 0;
}

STUB_EXPORT void netcode_server_start(netcode_server_t *server, int max_clients)
{
	if (server->running)
		netcode_server_stop(server);
	server->max_clients = max_clients < 1 ? 1 : max_clients > NETCODE_MAX_CLIENTS ? NETCODE_MAX_CLIENTS : max_clients;
	server->running = 1;
}

STUB_EXPORT void netcode_server_destroy(netcode_server_t *server)
{
	int i;
	if (!server)
		return;
	if (server->running)
		netcode_server_stop(server);
	for (i = 0; i < NETCODE_MAX_CLIENTS; ++i)
		queue_clear(&server->slots[i].queue);
	free(server);
}

/* Keep-alives to quiet slots; a slot that heard nothing for its token's timeout is dropped. */
STUB_EXPORT void netcode_server_update(netcode_server_t *server, double time)
{
	int i;
	stub_clock_advance(&server->clock, time);
	for (i = 0; i < server->max_clients; ++i)
	{
		client_slot_t *slot = &server->slots[i];
		if (!slot->connected)
			continue;
		if (slot->timeout >= 0.0 && server->clock.now - slot->last_receive_time >= slot->timeout)
			server_drop(slot);
		else if (server->clock.now - slot->last_send_time >= NETCODE_SEND_INTERVAL)
			server_send(server, slot, PACKET_KEEPALIVE, NULL, 0);
	}
}

/* The token must be unexpired, for this protocol, signed with this server's key, and name this
   server among its internal addresses. */
static int server_token_valid(netcode_server_t *server, const uint8_t *token)
{
	int i, count = token_servers(token);
	if (memcmp(token, TOKEN_MAGIC, 8) != 0 || stub_read_u64(token + TOKEN_PROTOCOL) != server->config.protocol_id ||
		stub_read_u64(token + TOKEN_HASH) != token_hash(server->config.private_key, token, TOKEN_HASH) || token_expired(token))
		return 0;
	for (i = 0; i < count; ++i)
	{
		stub_address_t internal_address = read_address(token + TOKEN_INTERNAL + i * 6);
		if (stub_address_equal(&internal_address, &server->address))
			return 1;
	}
	return 0;
}

static void server_process_request(netcode_server_t *server, client_slot_t *slot, const stub_address_t *from, const uint8_t *token)
{
	uint64_t client_id = stub_read_u64(token + TOKEN_CLIENT_ID);
	int i;
	if (!server_token_valid(server, token))
	{
		log_error("netcode: connection request with an invalid connect token ignored");
		return;
	}
	if (slot && slot->client_id != client_id)
	{
		/* Another client from the same address: the old one has gone. */
		server_drop(slot);
		return;
	}
	if (!slot)
	{
		for (i = 0; i < server->max_clients && server->slots[i].connected; ++i)
			;
		if (i == server->max_clients)
		{
			client_slot_t denied;
			memset(&denied, 0, sizeof(denied));
			denied.address = *from;
			server_send(server, &denied, PACKET_DENIED, NULL, 0);
			return;
		}
		slot = &server->slots[i];
		memset(slot, 0, sizeof(*slot));
		slot->connected = 1;
		slot->client_id = client_id;
		slot->address = *from;
		slot->timeout = token_timeout(token);
		slot->last_receive_time = server->clock.now;
	}
	/* A repeated request gets the accept again, in case the first was lost. */
	server_send(server, slot, PACKET_ACCEPT, NULL, 0);
}

STUB_EXPORT void netcode_server_process_packet(netcode_server_t *server, const stub_address_t *from, const uint8_t *packet_data, int packet_bytes)
{
	client_slot_t *slot = NULL;
	int i, body_bytes = packet_bytes - NETCODE_HEADER_BYTES;
	const uint8_t *body = packet_data + NETCODE_HEADER_BYTES;
	if (!server->running || !from || body_bytes < 0)
		return;
	for (i = 0; i < server->max_clients && !slot; ++i)
	{
		if (server->slots[i].connected && stub_address_equal(&server->slots[i].address, from))
			slot = &server->slots[i];
	}
	if (packet_data[0] == PACKET_REQUEST)
	{
		if (body_bytes == NETCODE_CONNECT_TOKEN_BYTES)
			server_process_request(server, slot, from, body);
		return;
	}
	if (!slot)
		return;
	slot->last_receive_time = server->clock.now;
	if (packet_data[0] == PACKET_PAYLOAD && body_bytes > 0 && body_bytes <= NETCODE_MAX_PAYLOAD_BYTES)
		queue_push(&slot->queue, stub_read_u64(packet_data + 1), body, body_bytes);
	else if (packet_data[0] == PACKET_DISCONNECT)
		server_drop(slot);
}

STUB_EXPORT void netcode_server_send_packet(netcode_server_t *server, int client_index, const uint8_t *packet_data, int packet_bytes)
{
	if (client_index < 0 || client_index >= server->max_clients || !server->slots[client_index].connected ||
		packet_bytes <= 0 || packet_bytes > NETCODE_MAX_PAYLOAD_BYTES)
		return;
	server_send(server, &server->slots[client_index], PACKET_PAYLOAD, packet_data, packet_bytes);
}

STUB_EXPORT uint8_t *netcode_server_receive_packet(netcode_server_t *server, int client_index, int *packet_bytes, uint64_t *packet_sequence)
{
	if (client_index < 0 || client_index >= server->max_clients)
		return NULL;
	return queue_pop(&server->slots[client_index].queue, packet_bytes, packet_sequence);
}

STUB_EXPORT void netcode_server_free_packet(netcode_server_t *server, void *packet)
{
	(void)server;
	free_packet(packet);
}

STUB_EXPORT int netcode_server_client_connected(netcode_server_t *server, int client_index)
{
	return client_index >= 0 && client_index < server->max_clients && server->slots[client_index].connected;
}

/* ---- client ---- */

STUB_EXPORT void netcode_default_client_config(netcode_client_config_t *config)
{
	memset(config, 0, sizeof(*config));
}

STUB_EXPORT netcode_client_t *netcode_client_create(const char *address, const netcode_client_config_t *config, double time)
{
	netcode_client_t *client;
	stub_address_t local;
	if (!config->override_send_and_receive || !config->send_packet_override || !stub_address_parse(address, &local))
		return NULL;
	client = (netcode_client_t *)calloc(1, sizeof(netcode_client_t));
	if (!client)
		return NULL;
	client->config = *config;
	stub_clock_start(&client->clock, time);
	return client;
}

STUB_EXPORT void netcode_client_destroy(netcode_client_t *client)
{
	if (!client)
		return;
	queue_clear(&client->queue);
	free(client);
}

static void client_send(netcode_client_t *client, int type, const uint8_t *body, int body_bytes)
{
	send_packet(client->config.send_packet_override, client->config.callback_context, &client->server_address, client->buffer, type, client->sequence++, body, body_bytes);
	client->last_send_time = client->clock.now;
}

/* Connects to the token's first public address; requests go out from the next update. */
STUB_EXPORT void netcode_client_connect(netcode_client_t *client, const uint8_t *connect_token)
{
	queue_clear(&client->queue);
	if (memcmp(connect_token, TOKEN_MAGIC, 8) != 0 || token_servers(connect_token) == 0)
	{
		client->state = STATE_INVALID_TOKEN;
		return;
	}
	if (token_expired(connect_token))
	{
		client->state = STATE_TOKEN_EXPIRED;
		return;
	}
	memcpy(client->token, connect_token, NETCODE_CONNECT_TOKEN_BYTES);
	client->server_address = read_address(connect_token + TOKEN_PUBLIC);
	client->timeout = token_timeout(connect_token);
	client->connect_time = client->clock.now;
	client->last_send_time = client->clock.now - NETCODE_SEND_INTERVAL;
	client->state = STATE_SENDING_REQUEST;
}

STUB_EXPORT void netcode_client_disconnect(netcode_client_t *client)
{
	int i;
	if (client->state == STATE_CONNECTED)
	{
		for (i = 0; i < NETCODE_DISCONNECT_REPEATS; ++i)
			client_send(client, PACKET_DISCONNECT, NULL, 0);
	}
	if (client->state > STATE_DISCONNECTED)
		client->state = STATE_DISCONNECTED;
}

STUB_EXPORT int netcode_client_state(netcode_client_t *client)
{
	return client->state;
}

STUB_EXPORT stub_address_t *netcode_client_server_address(netcode_client_t *client)
{
	return &client->server_address;
}

/* Requests until accepted, then keep-alives; silence for the token's timeout ends either. */
STUB_EXPORT void netcode_client_update(netcode_client_t *client, double time)
{
	double now;
	stub_clock_advance(&client->clock, time);
	now = client->clock.now;
	if (client->state == STATE_SENDING_REQUEST)
	{
		if (client->timeout >= 0.0 && now - client->connect_time >= client->timeout)
			client->state = STATE_REQUEST_TIMED_OUT;
		else if (now - client->last_send_time >= NETCODE_SEND_INTERVAL)
			client_send(client, PACKET_REQUEST, client->token, NETCODE_CONNECT_TOKEN_BYTES);
	}
	else if (client->state == STATE_CONNECTED)
	{
		if (client->timeout >= 0.0 && now - client->last_receive_time >= client->timeout)
			client->state = STATE_TIMED_OUT;
		else if (now - client->last_send_time >= NETCODE_SEND_INTERVAL)
			client_send(client, PACKET_KEEPALIVE, NULL, 0);
	}
}

STUB_EXPORT void netcode_client_process_packet(netcode_client_t *client, const stub_address_t *from, const uint8_t *packet_data, int packet_bytes)
{
	int body_bytes = packet_bytes - NETCODE_HEADER_BYTES;
	(void)from;
	if (body_bytes < 0)
		return;
	if (client->state == STATE_SENDING_REQUEST)
	{
		if (packet_data[0] == PACKET_ACCEPT)
		{
			client->state = STATE_CONNECTED;
			client->last_receive_time = client->clock.now;
		}
		else if (packet_data[0] == PACKET_DENIED)
			client->state = STATE_DENIED;
		return;
	}
	if (client->state != STATE_CONNECTED)
		return;
	client->last_receive_time = client->clock.now;
	if (packet_data[0] == PACKET_PAYLOAD && body_bytes > 0 && body_bytes <= NETCODE_MAX_PAYLOAD_BYTES)
		queue_push(&client->queue, stub_read_u64(packet_data + 1), packet_data + NETCODE_HEADER_BYTES, body_bytes);
	else if (packet_data[0] == PACKET_DISCONNECT)
		client->state = STATE_DISCONNECTED;
}

STUB_EXPORT void netcode_client_send_packet(netcode_client_t *client, const uint8_t *packet_data, int packet_bytes)
{
	if (client->state != STATE_CONNECTED || packet_bytes <= 0 || packet_bytes > NETCODE_MAX_PAYLOAD_BYTES)
		return;
	client_send(client, PACKET_PAYLOAD, packet_data, packet_bytes);
}

STUB_EXPORT uint8_t *netcode_client_receive_packet(netcode_client_t *client, int *packet_bytes, uint64_t *packet_sequence)
{
	return queue_pop(&client->queue, packet_bytes, packet_sequence);
}

STUB_EXPORT void netcode_client_free_packet(netcode_client_t *client, void *packet)
{
	(void)client;
	free_packet(packet);
}
