#nullable enable
using FileSystemDataGateway.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Threading.Channels;

namespace FileSystemDataGateway.ResumableUploads;
