/*
 * Coordinates launcher processes through lock files opened exclusively under the installation's
 * state directory. operation.lock serializes launcher operations, and three slot files each stand
 * for one running game client. A mutation takes the operation lock and then every client slot, so
 * it fails while any client is open. A client launch takes the first free slot.
 */
namespace IxbeRel.Launcher.Core;

public sealed class InstallationLock : IDisposable
{
    public const int MaxClients = 3;
    private readonly FileStream _operation;
    private readonly IDisposable? _client;

    private InstallationLock(FileStream operation, IDisposable? client)
    {
        _operation = operation;
        _client = client;
    }

    public static InstallationLock AcquireForMutation(string installationRoot)
    {
        SafeFileSystem.EnsureOwnedRoot(installationRoot);
        var stateDirectory = Path.Combine(installationRoot, "state");
        Directory.CreateDirectory(stateDirectory);
        FileStream? operation = null;
        try
        {
            operation = OpenExclusive(Path.Combine(stateDirectory, "operation.lock"), "Another launcher operation is running.");
            var client = AcquireAllClientLifetimes(installationRoot);
            return new InstallationLock(operation, client);
        }
        catch
        {
            // If taking the client slots fails, the operation lock opened above is released before
            // rethrowing.
            operation?.Dispose();
            throw;
        }
    }

    public static InstallationLock AcquireOperation(string installationRoot)
    {
        SafeFileSystem.EnsureOwnedRoot(installationRoot);
        var stateDirectory = Path.Combine(installationRoot, "state");
        Directory.CreateDirectory(stateDirectory);
        return new InstallationLock(OpenExclusive(Path.Combine(stateDirectory, "operation.lock"), "Another launcher operation is running."), null);
    }

    public static FileStream AcquireClientLifetime(string installationRoot, int slot = 0)
    {
        SafeFileSystem.EnsureOwnedRoot(installationRoot);
        Directory.CreateDirectory(Path.Combine(installationRoot, "state"));
        return OpenExclusive(ClientLifetimePath(installationRoot, slot), "The game client is already running.");
    }

    public static string ClientLifetimePath(string installationRoot, int slot = 0)
    {
        if (slot is < 0 or >= MaxClients) throw new ArgumentOutOfRangeException(nameof(slot));
        // Slot 0 maps to client.lock and slot n to client-(n+1).lock, so slots 1 and 2 use
        // client-2.lock and client-3.lock.
        return Path.GetFullPath(Path.Combine(installationRoot, "state", slot == 0 ? "client.lock" : $"client-{slot + 1}.lock"));
    }

    public static (int Slot, FileStream Lifetime) ReserveClientSlot(string installationRoot)
    {
        // Slots are tried from 0 upward and the first that opens wins. Only sharing violations
        // move on; any other IOException propagates.
        for (var slot = 0; slot < MaxClients; slot++)
        {
            try { return (slot, AcquireClientLifetime(installationRoot, slot)); }
            catch (IOException exception) when (IsSharingViolation(exception)) { }
        }
        throw new IOException($"You already have {MaxClients} game clients open. Close one before opening another.");
    }

    public static IDisposable AcquireAllClientLifetimes(string installationRoot)
    {
        var result = new ClientLeases();
        try
        {
            for (var slot = 0; slot < MaxClients; slot++) result.Streams.Add(AcquireClientLifetime(installationRoot, slot));
            return result;
        }
        catch (Exception exception)
        {
            // Streams already opened are released first, so a partial acquisition keeps no slots.
            result.Dispose();
            if (IsSharingViolation(exception)) throw new ClientsRunningException("Close all game clients before updating or repairing the installation.", exception);
            throw;
        }
    }

    private sealed class ClientLeases : IDisposable
    {
        public List<FileStream> Streams { get; } = [];
        public void Dispose()
        {
            foreach (var stream in Streams) stream.Dispose();
        }
    }

    private static bool IsSharingViolation(Exception exception)
    {
        // OpenExclusive wraps the original IOException, so GetBaseException reaches the inner
        // exception, whose HResult carries the system error code in its low 16 bits: 32 or 33 on
        // Windows, and 11 (EWOULDBLOCK from the file lock) on Unix.
        var hresult = exception.GetBaseException().HResult & 0xFFFF;
        return hresult == 32 || hresult == 33 || (!OperatingSystem.IsWindows() && hresult == 11);
    }

    private static FileStream OpenExclusive(string path, string message)
    {
        // FileShare.None makes the open itself the lock: another open of the same path fails while
        // this stream lives. A missing file is created.
        try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException exception) { throw new IOException(message, exception); }
    }

    public void Dispose()
    {
        // Client slots are released before the operation lock, the reverse of acquisition.
        _client?.Dispose();
        _operation.Dispose();
    }
}

public sealed class ClientsRunningException : IOException
{
    public ClientsRunningException(string message, Exception inner) : base(message, inner) { }
}
