/*
 * Stand-in for the entry points of the program's own libssh2 builds (libssh2-x86/-x64/-arm64)
 * that the system's libssh2 (1.10, reached under Mono through the dllmap in App.config) lacks or
 * lays out differently. Built on Linux by MelriLor.csproj with the machine's gcc; App.config maps
 * these names here with <dllentry>. Written from how Ssh2Interop, SshSession and the key signers
 * call them:
 * - libssh2_alloc: the buffers that libssh2 frees itself (key signatures, keyboard-interactive
 *   answers). SshSession creates its sessions with the default allocator, which is malloc.
 * - libssh2_session_enable_blocking_send: sends block inside the library even on a non-blocking
 *   session (SshSession treats a blocked outbound direction as an error); done with a send
 *   callback that waits for the socket until every byte is taken.
 * - libssh2_session_stats_get: bytes sent and received by the session, counted by that send
 *   callback and a matching receive callback.
 * - libssh2_scp_recv2: fills the Windows stat layout that Ssh2Interop.FileStat declares.
 */
#include <errno.h>
#include <poll.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/types.h>

typedef struct _LIBSSH2_SESSION LIBSSH2_SESSION;
typedef struct _LIBSSH2_CHANNEL LIBSSH2_CHANNEL;

void **libssh2_session_abstract(LIBSSH2_SESSION *session);
void *libssh2_session_callback_set(LIBSSH2_SESSION *session, int cbtype, void *callback);
LIBSSH2_CHANNEL *libssh2_scp_recv2(LIBSSH2_SESSION *session, const char *path, struct stat *sb);

#define LIBSSH2_CALLBACK_SEND 5
#define LIBSSH2_CALLBACK_RECV 6

struct traffic
{
	long long sent;
	long long received;
};

/* The Windows struct _stat64 that Ssh2Interop.FileStat mirrors. */
struct win_stat64
{
	unsigned int st_dev;
	unsigned short st_ino;
	unsigned short st_mode;
	short st_nlink;
	short st_uid;
	short st_gid;
	unsigned int st_rdev;
	long long st_size;
	long long st_atime_;
	long long st_mtime_;
	long long st_ctime_;
};

void *shim_alloc(LIBSSH2_SESSION *session, size_t size)
{
	(void)session;
	return malloc(size);
}

static ssize_t blocking_send(int sock, const void *buffer, size_t length, int flags, void **abstract)
{
	size_t done = 0;
	while (done < length)
	{
		ssize_t rc = send(sock, (const char *)buffer + done, length - done, flags);
		if (rc >= 0)
		{
			done += rc;
			continue;
		}
		if (errno == EAGAIN || errno == EWOULDBLOCK)
		{
			struct pollfd fd = { sock, POLLOUT, 0 };
			poll(&fd, 1, -1);
		}
		else if (errno != EINTR)
		{
			if (done == 0)
				return -errno;
			break;
		}
	}
	((struct traffic *)*abstract)->sent += done;
	return done;
}

static ssize_t counting_recv(int sock, void *buffer, size_t length, int flags, void **abstract)
{
	ssize_t rc = recv(sock, buffer, length, flags);
	if (rc < 0)
		return -errno;
	((struct traffic *)*abstract)->received += rc;
	return rc;
}

void shim_enable_blocking_send(LIBSSH2_SESSION *session)
{
	void **abstract = libssh2_session_abstract(session);
	if (*abstract == NULL)
		*abstract = calloc(1, sizeof(struct traffic));
	libssh2_session_callback_set(session, LIBSSH2_CALLBACK_SEND, (void *)blocking_send);
	libssh2_session_callback_set(session, LIBSSH2_CALLBACK_RECV, (void *)counting_recv);
}

void shim_stats_get(LIBSSH2_SESSION *session, long long *sent, long long *received)
{
	struct traffic *traffic = *libssh2_session_abstract(session);
	*sent = traffic ? traffic->sent : 0;
	*received = traffic ? traffic->received : 0;
}

LIBSSH2_CHANNEL *shim_scp_recv2(LIBSSH2_SESSION *session, const char *path, struct win_stat64 *sb)
{
	struct stat st;
	LIBSSH2_CHANNEL *channel;
	memset(&st, 0, sizeof(st));
	channel = libssh2_scp_recv2(session, path, &st);
	memset(sb, 0, sizeof(*sb));
	sb->st_mode = (unsigned short)st.st_mode;
	sb->st_size = st.st_size;
	sb->st_atime_ = st.st_atime;
	sb->st_mtime_ = st.st_mtime;
	return channel;
}
