/*
 * Answers the peer's file requests and issues this side's own over one FrameChannel: drive and
 * folder listings, create, delete and rename, and chunked downloads and uploads that resume from a
 * ".evnono-partial" file. Every frame starts with a kind byte. HandleFrameAsync writes chunk
 * frames to the open file for their transfer id, and hands control JSON either to a request from
 * this side waiting in _pending or to the Serve methods that answer the peer. Downloads complete
 * through their ActiveDownload record rather than _pending. A finished transfer is flushed and its
 * partial file moved onto the final path, and progress is reported through TransferChanged.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using EvnoNo.Protocol;
using EvnoNo.Protocol.Framing;
using EvnoNo.Protocol.Messages;

namespace EvnoNo.Agent.FileSystem;

/// <summary>
/// Browses the machine's file system and moves files in both directions on the file channel.
/// Every transfer carries a logical offset so it resumes after a drop.
/// </summary>
public sealed class FileTransferService : IAsyncDisposable
{
    /// <summary>
    /// Every send, control or chunk, goes out on this channel under ChannelId.FileTransfer.
    /// </summary>
    private readonly FrameChannel _channel;
    /// <summary>
    /// Downloads this side started, keyed by request id; incoming chunks and completion messages
    /// find their writer here.
    /// </summary>
    private readonly ConcurrentDictionary<uint, ActiveDownload> _downloads = new();
    /// <summary>
    /// Uploads keyed by id on both sides: the sender's entry holds only status, while the
    /// receiver's holds the open partial file and the target path.
    /// </summary>
    private readonly ConcurrentDictionary<uint, ActiveUpload> _uploads = new();
    /// <summary>
    /// Requests waiting for a reply, keyed by id; filled by RequestAsync and UploadAsync and
    /// completed in HandleFrameAsync.
    /// </summary>
    private readonly ConcurrentDictionary<uint, TaskCompletionSource<FileMessage>> _pending = new();
    /// <summary>
    /// Incremented before use, so the first id is 1 on the agent side and 0x8000_0001 on the host
    /// side.
    /// </summary>
    private uint _nextRequestId;

    public FileTransferService(FrameChannel channel, bool isHost = false)
    {
        _channel = channel;
        // Each side numbers its requests in its own half of the id space, so a request the peer
        // starts is never taken for the reply to one of ours, nor its transfer for one of ours.
        _nextRequestId = isHost ? 0x8000_0000u : 0;
    }

    /// <summary>Whether file-system browsing is currently enabled.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>When set, path operations outside this directory are refused.</summary>
    public string? RestrictToDirectory { get; set; }

    public event Action<TransferStatus>? TransferChanged;

    /// <summary>Snapshot of every transfer in flight, in either direction.</summary>
    public IReadOnlyCollection<TransferStatus> ActiveTransfers
    {
        get
        {
            // Copies the values of both maps into a new collection, so later adds or removes don't
            // change what a caller holds, though the TransferStatus objects themselves keep
            // updating.
            IReadOnlyCollection<TransferStatus> transfers = [.. _downloads.Values.Select(d => d.Status), .. _uploads.Values.Select(u => u.Status)];
            return transfers;
        }
    }

    /// <summary>
    /// Each request method below gets a fresh id from RequestAsync and returns the peer's reply
    /// cast to the expected type.
    /// </summary>
    public Task<ListDrivesResponse> ListDrivesAsync(CancellationToken cancellationToken = default)
        => RequestAsync<ListDrivesResponse>(id => new ListDrivesRequest { RequestId = id }, cancellationToken);

    public Task<ListDirectoryResponse> ListDirectoryAsync(string path, bool includeHidden = false, CancellationToken cancellationToken = default)
        => RequestAsync<ListDirectoryResponse>(id => new ListDirectoryRequest { RequestId = id, Path = path, IncludeHidden = includeHidden }, cancellationToken);

    public Task<FileOperationResult> CreateDirectoryAsync(string path, CancellationToken cancellationToken = default)
        => RequestAsync<FileOperationResult>(id => new CreateDirectoryRequest { RequestId = id, Path = path }, cancellationToken);

    public Task<FileOperationResult> DeleteAsync(string path, bool recursive, CancellationToken cancellationToken = default)
        => RequestAsync<FileOperationResult>(id => new DeleteRequest { RequestId = id, Path = path, Recursive = recursive }, cancellationToken);

    public Task<FileOperationResult> RenameAsync(string path, string newPath, CancellationToken cancellationToken)
        => RequestAsync<FileOperationResult>(id => new RenameRequest { RequestId = id, Path = path, NewPath = newPath }, cancellationToken);

    /// <summary>Downloads a remote file, resuming from any partial local copy.</summary>
    public async Task DownloadAsync(string remotePath, string localPath, CancellationToken cancellationToken = default)
    {
        // The request id doubles as the transfer id in the chunk headers the peer sends back.
        uint id = NextRequestId();
        string partialPath = localPath + ".evnono-partial";
        // Example: a 1,000-byte partial file from an earlier attempt gives resume 1000, so the
        // writer seeks there and the request asks the peer to start at byte 1000.
        long resume = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;

        TransferStatus status = new() { Id = id, FileName = Path.GetFileName(remotePath), IsUpload = false, BytesTransferred = resume };
        // Ended by FinishDownloadAsync with true, by FailDownload with an IOException, or by the
        // token; continuations run asynchronously so the frame handler that completes it isn't
        // held up by the caller's code.
        TaskCompletionSource<bool> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        ActiveDownload download = new(status, PartialPath: partialPath, FinalPath: localPath, completion);
        // Registered before the request goes out, so no chunk or reply can arrive for an id the
        // handler doesn't know.
        _downloads[id] = download;

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(localPath) ?? ".");
            // OpenOrCreate does not truncate, so resumed bytes stay; FileShare.None keeps other
            // writers out while the transfer runs.
            download.Writer = new FileStream(partialPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
            download.Writer.Seek(resume, SeekOrigin.Begin);

            await SendAsync(new DownloadRequest { RequestId = id, Path = remotePath, Offset = resume }, cancellationToken).ConfigureAwait(false);
            using CancellationTokenRegistration registration = cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken));
            // Waits for TransferComplete or TransferFailed from the peer; the registration above
            // turns cancellation into a canceled task and is dropped when this method leaves.
            await completion.Task.ConfigureAwait(false);
        }
        finally
        {
            // Once removed, late chunks for this id are ignored instead of written to a closed
            // stream.
            _downloads.TryRemove(id, out _);
            // A commit has already nulled Writer, so the stream is disposed here only after a
            // failure or cancel, leaving the partial file for the next attempt.
            if (download.Writer is not null)
            {
                await download.Writer.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>Uploads a local file, resuming from wherever the remote copy left off.</summary>
    public async Task UploadAsync(string localPath, string remotePath, CancellationToken cancellationToken = default)
    {
        FileInfo info = new(localPath);
        if (!info.Exists)
        {
            throw new FileNotFoundException("The file to upload no longer exists.", localPath);
        }

        uint id = NextRequestId();
        TransferStatus status = new() { Id = id, FileName = info.Name, IsUpload = true, TotalBytes = info.Length };
        // Registered before UploadBegin is sent so the receiver's TransferAccepted or
        // TransferFailed finds a waiter.
        _pending[id] = new TaskCompletionSource<FileMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // On the sending side the record's Writer stays null; chunks are only sent from here,
        // never written.
        ActiveUpload upload = new(status);
        _uploads[id] = upload;

        try
        {
            // Overwrite is always true from this side, and the receiver resumes from an existing
            // partial file only when it is set.
            await SendAsync(new UploadBegin
            {
                RequestId = id,
                Path = remotePath,
                TotalBytes = info.Length,
                ModifiedUnixMs = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
                Overwrite = true
            }, cancellationToken).ConfigureAwait(false);

            FileMessage reply = await AwaitReplyAsync(id, cancellationToken).ConfigureAwait(false);
            if (reply is TransferFailed refused)
            {
                throw new IOException(refused.Reason);
            }

            // Any other reply starts from zero. Example: the receiver already holds 4,096 bytes,
            // replies ResumeOffset 4096, and streaming starts at byte 4096 of the local file.
            long resume = reply is TransferAccepted start ? start.ResumeOffset : 0;
            status.BytesTransferred = resume;
            await StreamFileAsync(id, localPath, resume, status, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Both entries go whether streaming succeeded, failed or was canceled.
            _uploads.TryRemove(id, out _);
            _pending.TryRemove(id, out _);
        }
    }

    public async Task HandleFrameAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        // An empty payload has no kind byte to read, so it is ignored.
        if (payload.Length == 0)
        {
            return;
        }

        // The first byte tells raw chunk data from a control message; control frames carry
        // FileFrameKind.Control there, as SendAsync writes it.
        if (payload.Span[0] == (byte)FileFrameKind.Chunk)
        {
            await HandleChunkAsync(payload).ConfigureAwait(false);
            return;
        }

        // Skips the kind byte; the rest is the JSON of one FileMessage subtype.
        FileMessage message = EvnoNoJson.DeserializeRequired<FileMessage>(payload.Span[1..]);

        // Replies to a request this service sent go to whoever is waiting for them, not to the
        // serving code below.
        if (_pending.TryGetValue(message.RequestId, out TaskCompletionSource<FileMessage>? waiter)
            && message is not UploadBegin and not DownloadRequest)
        {
            // A TransferAccepted reply completes the waiter and still falls through to the switch;
            // only TransferComplete and TransferFailed drop the waiter and stop here.
            waiter.TrySetResult(message);
            if (message is TransferFailed or TransferComplete)
            {
                _pending.TryRemove(message.RequestId, out _);
            }
            if (message is TransferComplete or TransferFailed)
            {
                return;
            }
        }

        switch (message)
        {
            case ListDrivesRequest drives:
                await ServeListDrivesAsync(drives, cancellationToken).ConfigureAwait(false);
                break;
            case ListDirectoryRequest listing:
                try
                {
                    await ServeListDirectoryAsync(listing, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
                {
                    // The requester is waiting for this reply, so a refusal is answered, not thrown.
                    await SendAsync(new ListDirectoryResponse { RequestId = listing.RequestId, Path = listing.Path, Entries = [], Error = ex.Message }, cancellationToken).ConfigureAwait(false);
                }
                break;
            case DownloadRequest download:
                // Not awaited, so HandleFrameAsync returns while the file streams and later frames
                // can be handled in the meantime.
                _ = ServeDownloadAsync(download, cancellationToken);
                break;
            case UploadBegin upload:
                await ServeUploadBeginAsync(upload, cancellationToken).ConfigureAwait(false);
                break;
            // Matches only a download this side started; an upload's TransferAccepted has already
            // gone to its waiter above.
            case TransferAccepted accepted when _downloads.TryGetValue(accepted.RequestId, out ActiveDownload? download):
                // A download learns the file's size only here.
                download.Status.TotalBytes = accepted.TotalBytes;
                TransferChanged?.Invoke(download.Status);
                break;
            // Arrives here for downloads this side started and for uploads the peer is sending
            // here; FinishDownloadAsync tells them apart.
            case TransferComplete complete:
                await FinishDownloadAsync(complete).ConfigureAwait(false);
                break;
            // Likewise for failures; a failure of this side's own upload has already ended at its
            // waiter.
            case TransferFailed failed:
                FailDownload(failed);
                break;
            case CreateDirectoryRequest createDirectory:
                await ServeCreateDirectoryAsync(createDirectory, cancellationToken).ConfigureAwait(false);
                break;
            case DeleteRequest delete:
                await ServeDeleteAsync(delete, cancellationToken).ConfigureAwait(false);
                break;
            case RenameRequest rename:
                await ServeRenameAsync(rename, cancellationToken).ConfigureAwait(false);
                break;
        }
    }

    private async Task HandleChunkAsync(ReadOnlyMemory<byte> payload)
    {
        // The header gives the transfer id and offset, and the file bytes follow it.
        FileChunkHeader header = FileChunkHeader.Parse(payload.Span);
        ReadOnlyMemory<byte> data = payload[FileChunkHeader.Size..];

        // Data goes at the writer's current position, not at header.Offset, so chunks must arrive
        // in order; the offset only sets the progress count.
        if (_downloads.TryGetValue(header.TransferId, out ActiveDownload? download) && download.Writer is not null)
        {
            await download.Writer.WriteAsync(data).ConfigureAwait(false);
            // Example: a chunk at offset 262144 carrying 262144 bytes reports 524288 transferred.
            download.Status.BytesTransferred = header.Offset + data.Length;
            TransferChanged?.Invoke(download.Status);
        }
        else if (_uploads.TryGetValue(header.TransferId, out ActiveUpload? upload) && upload.Writer is not null)
        {
            // Upload entries on the sending side have no writer, so only the receiving side writes
            // here.
            await upload.Writer.WriteAsync(data).ConfigureAwait(false);
            upload.Status.BytesTransferred = header.Offset + data.Length;
            TransferChanged?.Invoke(upload.Status);
        }
    }

    private async Task ServeListDrivesAsync(ListDrivesRequest request, CancellationToken cancellationToken)
    {
        // A disabled service still answers, with empty lists, so the requester's wait ends.
        if (!Enabled)
        {
            await SendAsync(new ListDrivesResponse
            {
                RequestId = request.RequestId,
                Drives = [],
                WellKnownFolders = []
            }, cancellationToken).ConfigureAwait(false);
            return;
        }

        List<DriveInfoEntry> drives = [];
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            // A drive that throws while being read is left out rather than failing the whole
            // listing.
            try
            {
                // Example: name "C:\" with label "System" gives "System (C:)"; with no label the
                // name is used as is. Sizes are read only when the drive is ready and are 0
                // otherwise.
                drives.Add(new DriveInfoEntry
                {
                    Root = drive.RootDirectory.FullName,
                    Label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? drive.Name : $"{drive.VolumeLabel} ({drive.Name.TrimEnd('\\')})",
                    DriveType = drive.DriveType.ToString(),
                    TotalBytes = drive.IsReady ? drive.TotalSize : 0,
                    FreeBytes = drive.IsReady ? drive.AvailableFreeSpace : 0,
                    IsReady = drive.IsReady
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        Dictionary<string, string> folders = [];
        AddFolder(folders, "Home", Environment.SpecialFolder.UserProfile);
        AddFolder(folders, "Desktop", Environment.SpecialFolder.Desktop);
        AddFolder(folders, "Documents", Environment.SpecialFolder.MyDocuments);
        // No SpecialFolder is used for Downloads here, so it is taken as a "Downloads" child of
        // the user profile.
        AddFolder(folders, "Downloads", Environment.SpecialFolder.UserProfile, child: "Downloads");

        await SendAsync(new ListDrivesResponse
        {
            RequestId = request.RequestId,
            Drives = drives.ToArray(),
            WellKnownFolders = folders
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Adds only folders that resolve to a non-empty path that exists on disk; a repeated name
    /// replaces the earlier entry.
    /// </summary>
    private static void AddFolder(Dictionary<string, string> target, string name, Environment.SpecialFolder folder, string? child = null)
    {
        string path = Environment.GetFolderPath(folder);
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        if (child is not null)
        {
            path = Path.Combine(path, child);
        }

        if (Directory.Exists(path))
        {
            target[name] = path;
        }
    }

    private async Task ServeListDirectoryAsync(ListDirectoryRequest request, CancellationToken cancellationToken)
    {
        // Disabled: answers with an empty listing and no error.
        if (!Enabled)
        {
            await SendAsync(new ListDirectoryResponse
            {
                RequestId = request.RequestId,
                Path = request.Path,
                ParentPath = null,
                Entries = []
            }, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The thrown exception is caught in HandleFrameAsync and comes back as a
        // ListDirectoryResponse with Error set.
        if (!IsPathAllowed(request.Path))
        {
            throw new UnauthorizedAccessException($"{request.Path} is outside the folder this agent is allowed to browse.");
        }

        DirectoryInfo directory = new(request.Path);
        List<FileEntry> items = [];
        foreach (FileSystemInfo entry in directory.EnumerateFileSystemInfos())
        {
            // Hidden or System entries are skipped unless asked for; IsHidden below still marks
            // the hidden ones that are kept.
            if (!request.IncludeHidden && (entry.Attributes.HasFlag(FileAttributes.Hidden) || entry.Attributes.HasFlag(FileAttributes.System)))
            {
                continue;
            }

            bool isDirectory = entry is DirectoryInfo;
            items.Add(new FileEntry
            {
                Name = entry.Name,
                FullPath = entry.FullName,
                Kind = isDirectory ? FileEntryKind.Directory : FileEntryKind.File,
                Size = isDirectory ? 0 : ((FileInfo)entry).Length,
                ModifiedUnixMs = new DateTimeOffset(entry.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
                IsHidden = entry.Attributes.HasFlag(FileAttributes.Hidden)
            });
        }

        // Directories come before files, then names compare ignoring case. Example: file "a.txt",
        // directory "src", file "B.md" sort to src, a.txt, B.md.
        items.Sort(static (a, b) => a.Kind == b.Kind ? string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase) : a.Kind == FileEntryKind.Directory ? -1 : 1);

        // Path is returned as the full path; ParentPath is null at a root or when the parent does
        // not exist.
        await SendAsync(new ListDirectoryResponse
        {
            RequestId = request.RequestId,
            Path = directory.FullName,
            ParentPath = (directory.Parent is { Exists: true } parentDirectory) ? parentDirectory.FullName : null,
            Entries = items.ToArray()
        }, cancellationToken).ConfigureAwait(false);
    }

    private async Task ServeDownloadAsync(DownloadRequest request, CancellationToken cancellationToken)
    {
        // Refused with TransferFailed, so the downloader's DownloadAsync ends with an IOException.
        if (!Enabled)
        {
            await SendAsync(new TransferFailed
            {
                RequestId = request.RequestId,
                Reason = "File browsing is turned off."
            }, cancellationToken).ConfigureAwait(false);
            return;
        }

        try
        {
            if (!IsPathAllowed(request.Path))
            {
                throw new UnauthorizedAccessException($"{request.Path} is outside the folder this agent is allowed to browse.");
            }

            FileInfo source = new(request.Path);
            if (!source.Exists)
            {
                throw new FileNotFoundException("The requested file does not exist.", request.Path);
            }

            // ResumeOffset echoes the requested offset, and TotalBytes is the downloader's only
            // notice of the file size.
            await SendAsync(new TransferAccepted { RequestId = request.RequestId, ResumeOffset = request.Offset, TotalBytes = source.Length }, cancellationToken).ConfigureAwait(false);
            // This status object lives only here, so progress on the serving side is visible only
            // through TransferChanged.
            await StreamFileAsync(request.RequestId, request.Path, request.Offset, new TransferStatus
            {
                Id = request.RequestId,
                FileName = source.Name,
                IsUpload = false,
                TotalBytes = source.Length,
                BytesTransferred = request.Offset
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Nothing awaits this task, so these failures are reported to the peer instead of
            // thrown.
            await SendAsync(new TransferFailed { RequestId = request.RequestId, Reason = ex.Message }, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task ServeUploadBeginAsync(UploadBegin request, CancellationToken cancellationToken)
    {
        if (!Enabled)
        {
            await SendAsync(new TransferFailed
            {
                RequestId = request.RequestId,
                Reason = "File browsing is turned off."
            }, cancellationToken).ConfigureAwait(false);
            return;
        }

        try
        {
            if (!IsPathAllowed(request.Path))
            {
                throw new UnauthorizedAccessException($"{request.Path} is outside the folder this agent is allowed to browse.");
            }

            // Creates the target's folder so the partial file can be opened; a path with no folder
            // part uses the current directory.
            Directory.CreateDirectory(Path.GetDirectoryName(request.Path) ?? ".");
            string partialPath = request.Path + ".evnono-partial";
            // Resumes only when Overwrite is set and a partial file exists; otherwise writing
            // starts at byte 0.
            long resume = request.Overwrite && File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;

            FileStream writer = new(partialPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
            writer.Seek(resume, SeekOrigin.Begin);

            TransferStatus status = new()
            {
                Id = request.RequestId,
                FileName = Path.GetFileName(request.Path),
                IsUpload = true,
                TotalBytes = request.TotalBytes,
                BytesTransferred = resume
            };
            ActiveUpload upload = new(status)
            {
                Writer = writer,
                PartialPath = partialPath,
                FinalPath = request.Path
            };
            // Added only after the file opened, so the uploader's chunks have a writer as soon as
            // the acceptance goes out.
            _uploads[request.RequestId] = upload;

            await SendAsync(new TransferAccepted { RequestId = request.RequestId, ResumeOffset = resume }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // An entry exists only when the failure came after it was added, that is from sending
            // the acceptance; its file is then closed.
            _uploads.TryRemove(request.RequestId, out ActiveUpload? opened);
            opened?.Writer?.Dispose();
            await SendAsync(new TransferFailed { RequestId = request.RequestId, Reason = ex.Message }, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task FinishDownloadAsync(TransferComplete complete)
    {
        // Downloads are checked first, so an id in both maps is handled as a download.
        if (_downloads.TryGetValue(complete.RequestId, out ActiveDownload? download))
        {
            await CommitAsync(download.Writer, download.PartialPath, download.FinalPath, download.Status).ConfigureAwait(false);
            // Nulling the writer keeps DownloadAsync's finally from disposing it a second time.
            download.Writer = null;
            // Ends the waiting DownloadAsync successfully even if the move recorded an error on
            // the status.
            download.Completion.TrySetResult(true);
        }
        else if (_uploads.TryGetValue(complete.RequestId, out ActiveUpload? upload) && upload.Writer is not null)
        {
            // Only the receiving side of an upload has a writer, so only it commits here.
            await CommitAsync(upload.Writer, upload.PartialPath, upload.FinalPath, upload.Status).ConfigureAwait(false);
            upload.Writer = null;
            // The receiving side drops the upload itself, as no UploadAsync on this side removes
            // it.
            _uploads.TryRemove(complete.RequestId, out _);
        }
    }

    private async Task CommitAsync(FileStream? writer, string? partialPath, string? finalPath, TransferStatus status)
    {
        // Flushing and disposing first releases the FileShare.None handle, which the move needs.
        if (writer is not null)
        {
            await writer.FlushAsync().ConfigureAwait(false);
            await writer.DisposeAsync().ConfigureAwait(false);
        }

        if (partialPath is not null && finalPath is not null && File.Exists(partialPath))
        {
            try
            {
                // Replaces any file already at the target; a failure is recorded on the status
                // rather than thrown, and the partial file stays.
                File.Move(partialPath, finalPath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                status.Error = ex.Message;
            }
        }

        // Reported even when the move failed, with IsComplete false and Error set.
        status.IsComplete = status.Error is null;
        TransferChanged?.Invoke(status);
    }

    private void FailDownload(TransferFailed failed)
    {
        if (_downloads.TryGetValue(failed.RequestId, out ActiveDownload? download))
        {
            download.Status.Error = failed.Reason;
            TransferChanged?.Invoke(download.Status);
            download.Completion.TrySetException(new IOException(failed.Reason));
        }

        // The partial file is closed, so the sender's retry can open it and resume.
        if (_uploads.TryRemove(failed.RequestId, out ActiveUpload? upload))
        {
            upload.Writer?.Dispose();
            upload.Status.Error = failed.Reason;
            TransferChanged?.Invoke(upload.Status);
        }
    }

    /// <summary>
    /// Create, delete and rename all go through RunOperationAsync, which checks Enabled and the
    /// source path before running the action.
    /// </summary>
    private async Task ServeCreateDirectoryAsync(CreateDirectoryRequest request, CancellationToken cancellationToken)
        => await RunOperationAsync(request.RequestId, () => Directory.CreateDirectory(request.Path), request.Path, cancellationToken).ConfigureAwait(false);

    private async Task ServeDeleteAsync(DeleteRequest request, CancellationToken cancellationToken)
        => await RunOperationAsync(request.RequestId, () =>
        {
            // An existing directory is deleted as one, with Recursive deciding whether a non-empty
            // one may go; anything else is handed to File.Delete.
            if (Directory.Exists(request.Path))
            {
                Directory.Delete(request.Path, request.Recursive);
            }
            else
            {
                File.Delete(request.Path);
            }
        }, request.Path, cancellationToken).ConfigureAwait(false);

    private async Task ServeRenameAsync(RenameRequest request, CancellationToken cancellationToken)
        => await RunOperationAsync(request.RequestId, () =>
        {
            // The destination is checked inside the action, so a refusal comes back as a failed
            // FileOperationResult like any other error.
            if (!IsPathAllowed(request.NewPath))
            {
                throw new UnauthorizedAccessException($"{request.NewPath} is outside the folder this agent is allowed to browse.");
            }

            if (Directory.Exists(request.Path))
            {
                Directory.Move(request.Path, request.NewPath);
            }
            else
            {
                // With overwrite false an existing target makes the move throw, which is reported
                // as a failure.
                File.Move(request.Path, request.NewPath, overwrite: false);
            }
        }, request.Path, cancellationToken).ConfigureAwait(false);

    private async Task RunOperationAsync(uint requestId, Action operation, string path, CancellationToken cancellationToken)
    {
        try
        {
            // Both refusals are thrown so the catch below turns them into the same failed-result
            // reply.
            if (!Enabled)
            {
                throw new UnauthorizedAccessException("File browsing is turned off.");
            }

            if (!IsPathAllowed(path))
            {
                throw new UnauthorizedAccessException($"{path} is outside the folder this agent is allowed to browse.");
            }

            operation();
            await SendAsync(new FileOperationResult { RequestId = requestId, Success = true }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Exceptions of other types are not caught here and propagate out of HandleFrameAsync.
            await SendAsync(new FileOperationResult { RequestId = requestId, Success = false, Error = ex.Message }, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Reads a file and streams it to the other end as file chunks, hashing as it goes.</summary>
    private async Task StreamFileAsync(uint id, string localPath, long offset, TransferStatus status, CancellationToken cancellationToken)
    {
        // 256 KiB file buffer, matching the chunk size below; FileShare.Read lets others read the
        // file while it streams.
        FileStream source = new(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1 << 18, useAsync: true);
        try
        {
            source.Seek(offset, SeekOrigin.Begin);
            // One buffer holds the header followed by up to 256 KiB of data, so each chunk goes
            // out in one send without copying; the pool may return a larger array, so reads are
            // capped by the slice below.
            byte[] buffer = ArrayPool<byte>.Shared.Rent(FileChunkHeader.Size + (1 << 18));
            using SHA256 hash = SHA256.Create();
            try
            {
                long position = offset;

                int read;
                // Example: 600,000 bytes from offset 0 gives chunks at 0, 262144 and 524288
                // carrying 262144, 262144 and 75712 bytes.
                while ((read = await source.ReadAsync(buffer.AsMemory(FileChunkHeader.Size, 1 << 18), cancellationToken).ConfigureAwait(false)) > 0)
                {
                    // Written after each read, stamping this chunk with the position of its first
                    // byte.
                    new FileChunkHeader(id, position).WriteTo(buffer);
                    // Hashes only data bytes, and only those sent in this run, so after a resume
                    // the hash covers the file from the offset onward.
                    hash.TransformBlock(buffer, FileChunkHeader.Size, read, null, 0);

                    await _channel.SendAsync(ChannelId.FileTransfer, buffer.AsMemory(0, FileChunkHeader.Size + read), 0, true, cancellationToken).ConfigureAwait(false);
                    position += read;
                    status.BytesTransferred = position;
                    TransferChanged?.Invoke(status);
                }

                hash.TransformFinalBlock([], 0, 0);
                // TotalBytes is the end position, not the count sent in this run: resuming at 1000
                // in a 5,000-byte file reports 5000.
                await SendAsync(new TransferComplete { RequestId = id, TotalBytes = position, Sha256 = Convert.ToBase64String(hash.Hash ?? []) }, cancellationToken).ConfigureAwait(false);
                status.IsComplete = true;
                TransferChanged?.Invoke(status);
            }
            catch (Exception ex)
            {
                // Any failure, cancellation included, is recorded, reported to the peer and
                // rethrown.
                status.Error = ex.Message;
                TransferChanged?.Invoke(status);
                // Sent with no token so the peer still hears of a failure caused by cancellation.
                await SendAsync(new TransferFailed { RequestId = id, Reason = ex.Message }, CancellationToken.None).ConfigureAwait(false);
                throw;
            }
            finally
            {
                // The rented buffer goes back to the pool on success and failure alike.
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
        finally
        {
            await source.DisposeAsync();
        }
    }

    private bool IsPathAllowed(string path)
    {
        // With no restriction set, every path is allowed.
        if (RestrictToDirectory is null)
        {
            return true;
        }

        try
        {
            string root = Path.GetFullPath(RestrictToDirectory);
            string candidate = Path.GetFullPath(path);
            string prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
            return candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.TrimEndingDirectorySeparator(candidate), Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that can't be resolved is refused.
            return false;
        }
    }

    /// <summary>
    /// Atomic, so requests started from several threads never share an id; returns the incremented
    /// value.
    /// </summary>
    private uint NextRequestId() => Interlocked.Increment(ref _nextRequestId);

    private async Task<T> RequestAsync<T>(Func<uint, FileMessage> build, CancellationToken cancellationToken)
        where T : FileMessage
    {
        uint id = NextRequestId();
        // Registered before sending so even an immediate reply finds its waiter.
        _pending[id] = new TaskCompletionSource<FileMessage>(TaskCreationOptions.RunContinuationsAsynchronously);

        try
        {
            await SendAsync(build(id), cancellationToken).ConfigureAwait(false);
            // A reply of another FileMessage type makes this cast throw InvalidCastException.
            return (T)await AwaitReplyAsync(id, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Removed here whether or not HandleFrameAsync already removed it.
            _pending.TryRemove(id, out _);
        }
    }

    private async Task<FileMessage> AwaitReplyAsync(uint id, CancellationToken cancellationToken)
    {
        // Callers register the waiter before calling; a missing one means no reply can be awaited.
        if (!_pending.TryGetValue(id, out TaskCompletionSource<FileMessage>? waiter))
        {
            throw new InvalidOperationException($"No pending request {id}.");
        }

        using CancellationTokenRegistration registration = cancellationToken.Register(() => waiter.TrySetCanceled(cancellationToken));
        // Cancellation ends the wait with a canceled task; the registration is dropped once the
        // wait ends.
        return await waiter.Task.ConfigureAwait(false);
    }

    private ValueTask SendAsync(FileMessage message, CancellationToken cancellationToken)
    {
        // Control frame layout: kind byte, then the message's UTF-8 JSON, matching what
        // HandleFrameAsync parses.
        byte[] json = EvnoNoJson.SerializeToUtf8(message);
        byte[] framed = new byte[json.Length + 1];
        framed[0] = (byte)FileFrameKind.Control;
        json.CopyTo(framed.AsSpan(1));
        return _channel.SendAsync(ChannelId.FileTransfer, framed, 0, true, cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        // Closes every open partial file and cancels downloads still waiting, so their
        // DownloadAsync calls end with a canceled task.
        foreach (ActiveDownload download in _downloads.Values)
        {
            if (download.Writer is not null)
            {
                await download.Writer.DisposeAsync().ConfigureAwait(false);
            }
            download.Completion.TrySetCanceled();
        }

        foreach (ActiveUpload upload in _uploads.Values)
        {
            if (upload.Writer is not null)
            {
                await upload.Writer.DisposeAsync().ConfigureAwait(false);
            }
        }

        // Cleared only after the loops above have closed every writer.
        _downloads.Clear();
        _uploads.Clear();
        _pending.Clear();
    }

    /// <summary>
    /// A download this side started; Completion is what DownloadAsync awaits, and Writer is null
    /// once committed.
    /// </summary>
    private sealed record ActiveDownload(
        TransferStatus Status,
        string PartialPath,
        string FinalPath,
        TaskCompletionSource<bool> Completion)
    {
        public FileStream? Writer { get; set; }
    }

    /// <summary>
    /// Writer and both paths are set only on the receiving side of an upload; on the sending side
    /// they stay null.
    /// </summary>
    private sealed record ActiveUpload(TransferStatus Status)
    {
        public FileStream? Writer { get; set; }
        public string? PartialPath { get; set; }
        public string? FinalPath { get; set; }
    }
}
