/*
 * Creates a file and makes its parent directory on demand. An IOException is treated as a possibly
 * missing directory: the directory is created and the file retried, up to five attempts in total.
 * Every failure reaches the caller as a FileCreationException, wrapping the cause where there is
 * one.
 */
using System;
using System.IO;

namespace DiskSupport
{

    public class FileCreationSupport
    {
        private readonly IDiskOperations _diskOperations;

        public FileCreationSupport(IDiskOperations diskOperations)
        {
            _diskOperations = diskOperations;
        }

        public IAppFileStream CreateFileAndDirectory(string path)
        {
            const int maxRetries = 5;

            for (var attempt = 0; attempt < maxRetries; attempt++)
            {
                try
                {
                    return _diskOperations.CreateFile(path);
                }
                catch (IOException e)
                {
                    // On attempt index 4, the fifth try, the IOException is wrapped and thrown
                    // instead of retried.
                    if (attempt >= maxRetries - 1)
                        throw new FileCreationException($"Failed to create file {path} after {maxRetries} attempts",
                            e);

                    var parentDirectory = Path.GetDirectoryName(path);

                    if (parentDirectory == null)
                        throw new FileCreationException($"Failed to get parent directory name for file {path}");

                    // IOExceptions here are swallowed, so the next CreateFile call decides the
                    // outcome.
                    try
                    {
                        _diskOperations.CreateDirectory(parentDirectory!);
                    }
                    catch (IOException)
                    {
                        // ignored
                    }
                }
                catch (Exception e)
                {
                    throw new FileCreationException($"Failed to create file {path}", e);
                }
            }

            // Never reached, because every iteration returns or throws.
            throw new FileCreationException($"Failed to create file {path}");
        }
    }

    public class FileCreationException : Exception
    {
        public FileCreationException(string message, Exception? inner = null) : base(message, inner) { }

    }
}
