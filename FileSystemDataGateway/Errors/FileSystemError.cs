/*
 * Keeps an in-memory, timestamped log of file-system errors and logs each one as it is added.
 * Every method locks on the repository instance through the Synchronized attribute. GetAll returns
 * a copied snapshot, and Clear drops errors whose date in Unix milliseconds is at or before the
 * cutoff.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Errors;

public record FileSystemError
{
    public required FileSystemErrorType Type { get; init; }
    public required string Path { get; init; }
    public required DateTimeOffset Date { get; init; } 
}

public class FileSystemErrorsRepository(ILogger<FileSystemErrorsRepository> logger)
{
    private readonly List<FileSystemError> _errors = new();

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Add(FileSystemError fileSystemError)
    {
        _errors.Add(fileSystemError);
        logger.LogError("Added file system error: {FileSystemError}", fileSystemError);
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public IEnumerable<FileSystemError> GetAll()
    {
        return _errors.ToList();
    }
    
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Clear(long clearBeforeEpochTime)
    {
        _errors.RemoveAll(error => error.Date.ToUnixTimeMilliseconds() <= clearBeforeEpochTime);
    }
}
