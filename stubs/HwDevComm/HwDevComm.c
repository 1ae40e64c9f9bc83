/* Stand-in of the face terminals' vendor library HwDevComm.dll (built as libHwDevComm.so, which Mono finds for
   "HwDevComm.dll"): HwDev_Execute sends one command text to the terminal that the device-info text names
   (ip_address, port_number) and hands back its reply; HwDev_Finish frees the reply.
   On the wire (the face terminal stand-in, stubs/Devices/Face, reads the same): the command, then the reply, each as a
   4-byte little-endian length and the bytes. A device info without port_number uses HWDEVCOMM_PORT, else 9922. */
#include <arpa/inet.h>
#include <ctype.h>
#include <netdb.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

/* Copies the value of name = "value" in the device info into out; 0 when it is absent. */
static int token(const char *info, int length, const char *name, char *out, size_t size)
{
	size_t n = strlen(name);
	for (int i = 0; i + (int)n < length; i++) {
		if (strncmp(info + i, name, n) != 0 || (i > 0 && (isalnum((unsigned char)info[i - 1]) || info[i - 1] == '_')))
			continue;
		const char *p = info + i + n, *end = info + length;
		while (p < end && (*p == ' ' || *p == '='))
			p++;
		if (p >= end || *p++ != '"')
			continue;
		size_t k = 0;
		while (p < end && *p != '"' && k + 1 < size)
			out[k++] = *p++;
		out[k] = 0;
		return 1;
	}
	return 0;
}

static int transfer(int fd, void *buffer, size_t length, int sending)
{
	for (size_t done = 0; done < length;) {
		ssize_t n = sending ? send(fd, (char *)buffer + done, length - done, MSG_NOSIGNAL)
		                    : recv(fd, (char *)buffer + done, length - done, 0);
		if (n <= 0)
			return 0;
		done += n;
	}
	return 1;
}

int HwDev_Execute(const char *devInfo, int devInfoLen, const char *sendBuf, int sendLen, char **recvBuf, unsigned *recvLen,
                  void *totalDone)
{
	char ip[64], port[16];
	*recvBuf = NULL;
	*recvLen = 0;
	if (!token(devInfo, devInfoLen, "ip_address", ip, sizeof ip))
		return -1;
	if (!token(devInfo, devInfoLen, "port_number", port, sizeof port))
		strcpy(port, getenv("HWDEVCOMM_PORT") ? getenv("HWDEVCOMM_PORT") : "9922");

	struct addrinfo hints = { .ai_family = AF_INET, .ai_socktype = SOCK_STREAM }, *address;
	if (getaddrinfo(ip, port, &hints, &address) != 0)
		return -2;
	int fd = socket(AF_INET, SOCK_STREAM, 0);
	int linked = fd >= 0 && connect(fd, address->ai_addr, address->ai_addrlen) == 0;
	freeaddrinfo(address);
	uint32_t length = htole32((uint32_t)sendLen);
	char *reply = NULL;
	if (linked && transfer(fd, &length, 4, 1) && transfer(fd, (void *)sendBuf, sendLen, 1) && transfer(fd, &length, 4, 0)) {
		length = le32toh(length);
		reply = malloc(length + 1);
		if (reply && transfer(fd, reply, length, 0)) {
			reply[length] = 0;
			*recvBuf = reply;
			*recvLen = length;
		} else {
			free(reply);
			reply = NULL;
		}
	}
	if (fd >= 0)
		close(fd);
	return reply ? 0 : -3;
}

int HwDev_Finish(char **recvBuf)
{
	free(*recvBuf);
	*recvBuf = NULL;
	return 0;
}
