/*
 * Stand-in for the reliable-io library, written from its callers in 004_NetLib/src/Reliable/IO:
 * an endpoint numbers the packets it sends, acks the ones it receives in the header of the ones it
 * sends, reports which of its own packets were acked, and measures the round trip in
 * milliseconds. Packets are not split: on this machine one UDP datagram carries the largest.
 *
 * Header: [u16 sequence][u16 ack: newest sequence received][u32 ack bits: bit i set when
 * ack - i was received].
 */
#include "stub_net.h"

#define RELIABLE_OK 1
#define RELIABLE_HEADER_BYTES 8

typedef struct reliable_config_t
{
	char name[256];
	void *context;
	int index;
	int max_packet_size;
	int fragment_above;
	int max_fragments;
	int fragment_size;
	int ack_buffer_size;
	int sent_packets_buffer_size;
	int received_packets_buffer_size;
	int fragment_reassembly_buffer_size;
	float rtt_smoothing_factor;
	float packet_loss_smoothing_factor;
	float bandwidth_smoothing_factor;
	int packet_header_size;
	void (*transmit_packet_function)(void *context, int index, uint16_t sequence, uint8_t *packet_data, int packet_bytes);
	int (*process_packet_function)(void *context, int index, uint64_t sequence, uint8_t *packet_data, int packet_bytes);
	void *allocator_context;
	void *allocate_function;
	void *free_function;
} reliable_config_t;

typedef struct sent_packet_t
{
	uint32_t sequence; /* UINT32_MAX: none */
	int acked;
	double time;
} sent_packet_t;

typedef struct reliable_endpoint_t
{
	reliable_config_t config;
	double time;
	float rtt;
	uint16_t sequence;
	int has_received;
	uint16_t newest_received;
	uint32_t *received; /* sequence received in each slot, UINT32_MAX: none */
	sent_packet_t *sent;
	uint16_t *acks;
	int num_acks;
	unsigned resets;
	uint8_t *buffer;
} reliable_endpoint_t;

STUB_EXPORT int reliable_init(void)
{
	return RELIABLE_OK;
}

STUB_EXPORT int reliable_term(void)
{
	return RELIABLE_OK;
}

STUB_EXPORT int reliable_log_level(int level)
{
	(void)level;
	return RELIABLE_OK;
}

STUB_EXPORT void reliable_default_config(reliable_config_t *config)
{
	memset(config, 0, sizeof(*config));
	config->max_packet_size = 16 * 1024;
	config->ack_buffer_size = 256;
	config->sent_packets_buffer_size = 256;
	config->received_packets_buffer_size = 256;
	config->rtt_smoothing_factor = 0.1f;
}

/* Buffers are indexed by sequence % size; a power of two keeps that consistent across the wrap. */
static int power_of_two(int size)
{
	int result = 1;
	while (result < size && result < 65536)
		result *= 2;
	return result;
}

STUB_EXPORT void reliable_endpoint_reset(reliable_endpoint_t *endpoint)
{
	int i;
	endpoint->sequence = 0;
	endpoint->has_received = 0;
	endpoint->newest_received = 0;
	endpoint->num_acks = 0;
	endpoint->rtt = 0.0f;
	for (i = 0; i < endpoint->config.received_packets_buffer_size; ++i)
		endpoint->received[i] = UINT32_MAX;
	for (i = 0; i < endpoint->config.sent_packets_buffer_size; ++i)
		endpoint->sent[i].sequence = UINT32_MAX;
	endpoint->resets++;
}

STUB_EXPORT void reliable_endpoint_destroy(reliable_endpoint_t *endpoint)
{
	if (!endpoint)
		return;
	free(endpoint->received);
	free(endpoint->sent);
	free(endpoint->acks);
	free(endpoint->buffer);
	free(endpoint);
}

STUB_EXPORT reliable_endpoint_t *reliable_endpoint_create(const reliable_config_t *config, double time)
{
	reliable_endpoint_t *endpoint;
	if (config->max_packet_size <= 0 || config->max_packet_size > STUB_MAX_DATAGRAM - 64 || config->ack_buffer_size <= 0 ||
		!config->transmit_packet_function || !config->process_packet_function)
		return NULL;
	endpoint = (reliable_endpoint_t *)calloc(1, sizeof(reliable_endpoint_t));
	if (!endpoint)
		return NULL;
	endpoint->config = *config;
	endpoint->config.sent_packets_buffer_size = power_of_two(config->sent_packets_buffer_size);
	endpoint->config.received_packets_buffer_size = power_of_two(config->received_packets_buffer_size);
	endpoint->received = (uint32_t *)malloc(sizeof(uint32_t) * (size_t)endpoint->config.received_packets_buffer_size);
	endpoint->sent = (sent_packet_t *)calloc((size_t)endpoint->config.sent_packets_buffer_size, sizeof(sent_packet_t));
	endpoint->acks = (uint16_t *)malloc(sizeof(uint16_t) * (size_t)config->ack_buffer_size);
	endpoint->buffer = (uint8_t *)malloc((size_t)(RELIABLE_HEADER_BYTES + config->max_packet_size));
	if (!endpoint->received || !endpoint->sent || !endpoint->acks || !endpoint->buffer)
	{
		reliable_endpoint_destroy(endpoint);
		return NULL;
	}
	endpoint->time = time;
	reliable_endpoint_reset(endpoint);
	return endpoint;
}

STUB_EXPORT reliable_endpoint_t *reliable_endpoint_update(reliable_endpoint_t *endpoint, double time)
{
	endpoint->time = time;
	return endpoint;
}

STUB_EXPORT uint16_t reliable_endpoint_next_packet_sequence(reliable_endpoint_t *endpoint)
{
	return endpoint->sequence;
}

static int was_received(reliable_endpoint_t *endpoint, uint16_t sequence)
{
	return endpoint->received[sequence % endpoint->config.received_packets_buffer_size] == sequence;
}

STUB_EXPORT void reliable_endpoint_send_packet(reliable_endpoint_t *endpoint, const uint8_t *packet_data, int packet_bytes)
{
	uint16_t sequence = endpoint->sequence++;
	sent_packet_t *sent = &endpoint->sent[sequence % endpoint->config.sent_packets_buffer_size];
	uint32_t ack_bits = 0;
	int i;
	if (packet_bytes <= 0 || packet_bytes > endpoint->config.max_packet_size)
		return;
	sent->sequence = sequence;
	sent->acked = 0;
	sent->time = endpoint->time;
	for (i = 0; endpoint->has_received && i < 32; ++i)
	{
		if (was_received(endpoint, (uint16_t)(endpoint->newest_received - i)))
			ack_bits |= 1u << i;
	}
	stub_write_u16(endpoint->buffer, sequence);
	stub_write_u16(endpoint->buffer + 2, endpoint->newest_received);
	stub_write_u32(endpoint->buffer + 4, ack_bits);
	memcpy(endpoint->buffer + RELIABLE_HEADER_BYTES, packet_data, (size_t)packet_bytes);
	endpoint->config.transmit_packet_function(endpoint->config.context, endpoint->config.index, sequence, endpoint->buffer, RELIABLE_HEADER_BYTES + packet_bytes);
}

static void process_ack(reliable_endpoint_t *endpoint, uint16_t sequence)
{
	sent_packet_t *sent = &endpoint->sent[sequence % endpoint->config.sent_packets_buffer_size];
	float rtt;
	if (sent->sequence != sequence || sent->acked)
		return;
	sent->acked = 1;
	if (endpoint->num_acks < endpoint->config.ack_buffer_size)
		endpoint->acks[endpoint->num_acks++] = sequence;
	rtt = (float)((endpoint->time - sent->time) * 1000.0);
	if (rtt < 0.0f)
		rtt = 0.0f;
	if (endpoint->rtt == 0.0f)
		endpoint->rtt = rtt;
	else
		endpoint->rtt += (rtt - endpoint->rtt) * endpoint->config.rtt_smoothing_factor;
}

/* A stale or repeated packet is dropped; one the callback takes is marked received, and the acks
   it carries are read. The callback may reset this endpoint, and then the packet is done with. */
STUB_EXPORT void reliable_endpoint_receive_packet(reliable_endpoint_t *endpoint, uint8_t *packet_data, int packet_bytes)
{
	int size = endpoint->config.received_packets_buffer_size;
	uint16_t sequence, ack;
	uint32_t ack_bits;
	unsigned resets = endpoint->resets;
	int i;
	if (packet_bytes <= RELIABLE_HEADER_BYTES || packet_bytes - RELIABLE_HEADER_BYTES > endpoint->config.max_packet_size)
		return;
	sequence = stub_read_u16(packet_data);
	ack = stub_read_u16(packet_data + 2);
	ack_bits = stub_read_u32(packet_data + 4);
	if (endpoint->has_received)
	{
		uint16_t behind = (uint16_t)(endpoint->newest_received - sequence);
		if (was_received(endpoint, sequence) || (behind != 0 && behind < 32768 && behind >= size))
			return;
	}
	if (!endpoint->config.process_packet_function(endpoint->config.context, endpoint->config.index, sequence,
		packet_data + RELIABLE_HEADER_BYTES, packet_bytes - RELIABLE_HEADER_BYTES) || endpoint->resets != resets)
		return;
	if (!endpoint->has_received || (uint16_t)(sequence - endpoint->newest_received) < 32768)
	{
		/* A newer packet: slots of the sequences it skipped no longer hold what they held. */
		int skipped = endpoint->has_received ? (uint16_t)(sequence - endpoint->newest_received) - 1 : 0;
		for (i = 0; i < skipped && i < size; ++i)
			endpoint->received[(uint16_t)(endpoint->newest_received + 1 + i) % size] = UINT32_MAX;
		endpoint->newest_received = sequence;
		endpoint->has_received = 1;
	}
	endpoint->received[sequence % size] = sequence;
	for (i = 0; i < 32; ++i)
	{
		if (ack_bits & (1u << i))
			process_ack(endpoint, (uint16_t)(ack - i));
	}
}

STUB_EXPORT float reliable_endpoint_rtt(reliable_endpoint_t *endpoint)
{
	return endpoint->rtt;
}

STUB_EXPORT uint16_t *reliable_endpoint_get_acks(reliable_endpoint_t *endpoint, int *num_acks)
{
	*num_acks = endpoint->num_acks;
	return endpoint->acks;
}

STUB_EXPORT void reliable_endpoint_clear_acks(reliable_endpoint_t *endpoint)
{
	endpoint->num_acks = 0;
}
