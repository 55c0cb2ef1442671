// Stand-in for the remote sync agent (DravidorSync) that RemoteSynchronizer uploads to the server,
// builds there with g++ and checks with --selftest, and that SyncEngine then drives over an SSH
// channel. The maker's agent is not part of this project; this one is written from SyncEngine,
// RemoteFileSet.RemoteFileSetReader and DravidorStreamReader, with the record numbers of
// stubs/ZalmeZa/SyncRecordType.cs: it lists the target folder (filtered like the command-based walker of
// SyncEngineBase), then carries out the action list (upload) or sends the files asked for
// (download). Numbers go as little-endian int32/int64, strings as int32 length and UTF-8 bytes.
#include <cerrno>
#include <cstdint>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <deque>
#include <string>
#include <vector>
#include <dirent.h>
#include <fcntl.h>
#include <ftw.h>
#include <sys/stat.h>
#include <unistd.h>
#include <utime.h>
#ifdef USE_REGEX_H
#include <regex.h>
#else
#include <regex>
#endif

enum Record { RootDirectory = 1, DirectoryBody = 2, DirectoryError = 3, File = 8, EndOfSet = 9, Subdirectory = 11, DirectoryLink = 12, FileLink = 14, EndOfDirectory = 16 };
enum Action { CreateAndEnterDirectory = 1, EnterDirectory = 2, GoToParentDirectory = 3, TransferFile = 4, DeleteTargetFile = 5, DeleteEmptyTargetDirectory = 6, DeleteTargetDirectoryRecursively = 7, CreateRemoteSymlink = 8, PrintStderrMessage = 9, EndOfList = 10 };
enum Mode { Standard = 0, Mirror = 1, Verify = 2 };
const int SameFileSystemOnly = 1;	// SessionFlags.Recursive, sent for ExpressionOptions.Quoted
const int ProgressMarker = 1;
const int EndOfStreamMarker = 1162760004;

static void ReadExactly(void *data, size_t count)
{
	if (fread(data, 1, count, stdin) != count)
		exit(3);
}

static int ReadInt()
{
	int32_t value;
	ReadExactly(&value, 4);
	return value;
}

static std::string ReadString()
{
	int length = ReadInt();
	std::string text(length > 0 ? length : 0, '\0');
	if (length > 0)
		ReadExactly(&text[0], length);
	return text;
}

static void Write(const void *data, size_t count) { fwrite(data, 1, count, stdout); }
static void WriteByte(int value) { unsigned char b = (unsigned char)value; Write(&b, 1); }
static void WriteInt(int32_t value) { Write(&value, 4); }
static void WriteLong(int64_t value) { Write(&value, 8); }
static void WriteString(const std::string &text) { WriteInt((int32_t)text.size()); Write(text.data(), text.size()); }

struct Filter
{
	bool Include;
#ifdef USE_REGEX_H
	regex_t Pattern;
#else
	std::regex Pattern;
#endif
};

static void Compile(Filter &filter, bool include, const std::string &pattern)
{
	filter.Include = include;
#ifdef USE_REGEX_H
	regcomp(&filter.Pattern, pattern.c_str(), REG_EXTENDED | REG_NOSUB);
#else
	filter.Pattern = std::regex(pattern);
#endif
}

static bool Matches(const Filter &filter, const std::string &path)
{
#ifdef USE_REGEX_H
	return regexec(&filter.Pattern, path.c_str(), 0, NULL, 0) == 0;
#else
	return std::regex_search(path, filter.Pattern);
#endif
}

// As RemoteSynchronizer.IsPathIncluded: the first filter that matches decides, none excludes.
static bool IsIncluded(const std::vector<Filter> &filters, const std::string &path)
{
	if (path.empty())
		return true;
	for (const Filter &filter : filters)
		if (Matches(filter, path))
			return filter.Include;
	return false;
}

static void ReadFilters(std::vector<Filter> &filters)
{
	for (Filter &filter : filters)
	{
		bool include = ReadInt() != 0;
		Compile(filter, include, ReadString());
	}
}

struct PendingDirectory
{
	std::string Path, Relative;
	int Id;
	dev_t Device;
};

static std::vector<std::string> ListedFiles;

static void SendListing(const std::string &root, int flags, const std::vector<Filter> &directoryFilters, const std::vector<Filter> &fileFilters)
{
	int nextId = 0;
	std::deque<PendingDirectory> pending;
	struct stat rootStat;
	WriteByte(RootDirectory);
	WriteInt(nextId);
	if (stat(root.c_str(), &rootStat) != 0)
	{
		WriteByte(DirectoryError);
		WriteInt(nextId);
		WriteInt(errno);
	}
	else
		pending.push_back(PendingDirectory{ root, "", nextId, rootStat.st_dev });
	nextId++;
	while (!pending.empty())
	{
		PendingDirectory directory = pending.front();
		pending.pop_front();
		DIR *handle = opendir(directory.Path.c_str());
		if (!handle)
		{
			WriteByte(DirectoryError);
			WriteInt(directory.Id);
			WriteInt(errno);
			continue;
		}
		bool listFiles = IsIncluded(directoryFilters, directory.Relative.empty() ? "." : directory.Relative + "/.");
		WriteByte(DirectoryBody);
		WriteInt(directory.Id);
		while (dirent *entry = readdir(handle))
		{
			std::string name = entry->d_name;
			if (name == "." || name == "..")
				continue;
			std::string path = directory.Path + "/" + name;
			std::string relative = directory.Relative.empty() ? name : directory.Relative + "/" + name;
			struct stat info;
			if (lstat(path.c_str(), &info) != 0)
				continue;
			if (S_ISLNK(info.st_mode))
			{
				char target[4096];
				ssize_t length = readlink(path.c_str(), target, sizeof(target));
				struct stat targetInfo;
				if (length < 0)
					continue;
				WriteByte(stat(path.c_str(), &targetInfo) == 0 && S_ISDIR(targetInfo.st_mode) ? DirectoryLink : FileLink);
				WriteString(name);
				WriteString(std::string(target, length));
			}
			else if (S_ISDIR(info.st_mode))
			{
				if (!IsIncluded(directoryFilters, relative))
					continue;
				WriteByte(Subdirectory);
				WriteInt(nextId);
				WriteString(name);
				if (!(flags & SameFileSystemOnly) || info.st_dev == directory.Device)
					pending.push_back(PendingDirectory{ path, relative, nextId, info.st_dev });
				nextId++;
			}
			else if (S_ISREG(info.st_mode) && listFiles && IsIncluded(fileFilters, name))
			{
				WriteByte(File);
				WriteLong(info.st_size);
				WriteInt((int32_t)info.st_mtime);
				WriteInt((int32_t)ListedFiles.size());
				WriteString(name);
				ListedFiles.push_back(path);
			}
		}
		closedir(handle);
		WriteByte(EndOfDirectory);
	}
	WriteByte(EndOfSet);
	fflush(stdout);
}

// Download: the chunk size and the ids of the listed files to send, then each file as a header
// (id, error code, modification time) and chunks ending with an empty one.
static void SendFiles()
{
	int chunkSize = ReadInt();
	int byteCount = ReadInt();
	std::vector<int> ids(byteCount / 4);
	for (int &id : ids)
		id = ReadInt();
	std::vector<char> buffer(chunkSize > 0 ? chunkSize : 65536);
	for (int id : ids)
	{
		int fd = id >= 0 && id < (int)ListedFiles.size() ? open(ListedFiles[id].c_str(), O_RDONLY) : -1;
		struct stat info;
		int error = fd < 0 ? (errno ? errno : ENOENT) : fstat(fd, &info) != 0 ? errno : 0;
		WriteInt(id);
		WriteInt(error);
		WriteInt(error ? 0 : (int32_t)info.st_mtime);
		if (!error)
		{
			ssize_t count;
			while ((count = read(fd, buffer.data(), buffer.size())) > 0)
			{
				WriteInt((int32_t)count);
				Write(buffer.data(), count);
			}
			WriteInt(0);
		}
		if (fd >= 0)
			close(fd);
	}
	WriteInt(EndOfStreamMarker);
	fflush(stdout);
}

static int RemoveEntry(const char *path, const struct stat *, int, struct FTW *)
{
	return remove(path);
}

static void MakeDirectories(const std::string &path)
{
	for (size_t slash = path.find('/', 1); slash != std::string::npos; slash = path.find('/', slash + 1))
		mkdir(path.substr(0, slash).c_str(), 0755);
	mkdir(path.c_str(), 0755);
}

// Upload: the actions of SyncEngine.Populate, numbered from 0; each that fails is reported as a
// progress marker with its number and errno.
static void RunActions(const std::string &root)
{
	std::vector<std::string> folders(1, root);
	std::vector<char> buffer;
	MakeDirectories(root);
	for (int index = 0;; index++)
	{
		int action = fgetc(stdin);
		if (action == EOF || action == EndOfList)
			break;
		int error = 0;
		std::string name = action == GoToParentDirectory || action == TransferFile ? "" : ReadString();
		std::string path = name.empty() || name[0] == '/' ? name : folders.back() + "/" + name;
		switch (action)
		{
		case CreateAndEnterDirectory:
		case EnterDirectory:
			if (action == CreateAndEnterDirectory && mkdir(path.c_str(), 0755) != 0 && errno != EEXIST)
				error = errno;
			folders.push_back(path);
			break;
		case GoToParentDirectory:
			if (folders.size() > 1)
				folders.pop_back();
			break;
		case TransferFile:
			{
				struct utimbuf times;
				times.actime = times.modtime = ReadInt();
				int mode = ReadInt();
				path = folders.back() + "/" + ReadString();
				int fd = open(path.c_str(), O_WRONLY | O_CREAT | O_TRUNC, 0600);
				if (fd < 0)
					error = errno;
				for (int count; (count = ReadInt()) > 0;)
				{
					buffer.resize(count);
					ReadExactly(buffer.data(), count);
					if (fd >= 0 && !error && write(fd, buffer.data(), count) != count)
						error = errno;
				}
				if (fd >= 0)
				{
					close(fd);
					chmod(path.c_str(), mode & 07777);
					utime(path.c_str(), &times);
				}
				break;
			}
		case DeleteTargetFile:
			if (unlink(path.c_str()) != 0 && errno != ENOENT)
				error = errno;
			break;
		case DeleteEmptyTargetDirectory:
			if (rmdir(path.c_str()) != 0)
				error = errno;
			break;
		case DeleteTargetDirectoryRecursively:
			if (nftw(path.c_str(), RemoveEntry, 16, FTW_DEPTH | FTW_PHYS) != 0)
				error = errno;
			break;
		case CreateRemoteSymlink:
			unlink(path.c_str());
			if (symlink(ReadString().c_str(), path.c_str()) != 0)
				error = errno;
			break;
		case PrintStderrMessage:
			fprintf(stderr, "%s\n", name.c_str());
			break;
		default:
			exit(4);
		}
		if (error)
		{
			WriteInt(ProgressMarker);
			WriteInt(index);
			WriteInt(error);
			fflush(stdout);
		}
	}
	fflush(stdout);
}

int main(int argc, char **argv)
{
	if (argc > 1 && !strcmp(argv[1], "--selftest"))
	{
		std::vector<Filter> filters(2);
		Compile(filters[0], false, "(^|.*/)[^/]*\\.o$");
		Compile(filters[1], true, ".*");
		return !IsIncluded(filters, "src/main.c") || IsIncluded(filters, "src/main.o");
	}
	fputs("DravidorSync v1.2 Ready\n", stdout);
	fflush(stdout);
	int mode = fgetc(stdin);
	std::string root;
	if (mode == Verify)
		root = ReadString();
	else
	{
		int flags = ReadInt();
		std::vector<Filter> directoryFilters(ReadInt()), fileFilters(ReadInt());
		root = ReadString();
		ReadFilters(directoryFilters);
		ReadFilters(fileFilters);
		SendListing(root, flags, directoryFilters, fileFilters);
		if (mode == Standard)
		{
			SendFiles();
			return 0;
		}
	}
	RunActions(root);
	return 0;
}
