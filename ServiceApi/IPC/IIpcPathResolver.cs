/*
 * Turns the application configuration into an IPC path string, and turns that path into a
 * transport.
 */
using System.IO.Pipes;
using System.Net.Sockets;
using Concurrency;
using ConfigurationSupport;
using DiskSupport;
using Logging;
using Microsoft.Extensions.Logging;
using ServiceApi.IPC;

namespace ServiceApi.Ipc;

public interface IIpcPathResolver
{
    string Resolve(AppConfig config);
    ITransport GetTransport(string ipcPath);
}
