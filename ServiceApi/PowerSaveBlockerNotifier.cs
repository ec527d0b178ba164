/*
 * Polls every drive's upload status on a fixed interval. While any upload is busy it tells the IPC
 * peer to block power saving, and it tells the peer to unblock once none is busy. StartAsync
 * starts the polling loop on a linked cancellation source, and StopAsync and Dispose cancel that
 * source, which ends the loop. A message goes out only when the busy state flips between polls,
 * tracked in one flag.
 */
using System.Text.Json.Nodes;
using Concurrency;
using FileSystemDataGateway.Drives;
using static FileSystemDataGateway.FileSystemStatusCheck;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ServiceApi.IPC;

namespace ServiceApi;

public class PowerSaveBlockerNotifier : IHostedService, IDisposable
{
	private readonly IDriveRepository _driveRepository;
	private readonly IIpcMessageSender _ipcMessageSender;
	private readonly ILogger<PowerSaveBlockerNotifier> _logger;
	private readonly TimeSpan _pollInterval;
	/// <summary>
	/// Last state sent. It starts false, so a first poll with no busy upload sends nothing and a
	/// first busy poll sends blockPowerSave.
	/// </summary>
	private bool _wasUploading;
	private IdempotentCancellationTokenSource? _cancellationTokenSource;

	public PowerSaveBlockerNotifier(
		IDriveRepository driveRepository,
		IIpcMessageSender ipcServer,
		ILogger<PowerSaveBlockerNotifier> logger,
		TimeSpan? pollInterval = null
	)
	{
		this._driveRepository = driveRepository;
		this._ipcMessageSender = ipcServer;
		this._logger = logger;
		// The interval is ten seconds when the caller passes none.
		this._pollInterval = pollInterval ?? TimeSpan.FromSeconds(10);
	}

	public Task StartAsync(CancellationToken cancellationToken)
	{
		// Linking to the host's token lets either host cancellation or Dispose stop the loop.
		_cancellationTokenSource = new IdempotentCancellationTokenSource(
			CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
		);
		// The loop's task is not awaited, so StartAsync returns at once and polling runs in the
		// background.
		PollAsync(_cancellationTokenSource.Token);
		return Task.CompletedTask;
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		Dispose();
		return Task.CompletedTask;
	}

	public void Dispose()
	{
		_cancellationTokenSource?.Cancel();
		_cancellationTokenSource?.Dispose();
	}

	private async Task PollAsync(CancellationToken cancellationToken)
	{
		while (!cancellationToken.IsCancellationRequested)
		{
			// The check comes before the wait, so the first state is evaluated as soon as polling
			// starts.
			this.CheckAndNotify();
			try
			{
				await Task.Delay(_pollInterval, cancellationToken);
			}
			catch (OperationCanceledException)
			{
				// Cancellation during the delay is the normal way out of the loop.
				break;
			}
		}
	}

	private void CheckAndNotify()
	{
		var isUploading = this.IsAnyDriveUploading();
		if (isUploading == _wasUploading)
		{
			return;
		}
		// The flag is updated before sending, so a failed send is only logged and is not repeated
		// on the next poll unless the state flips again.
		_wasUploading = isUploading;
		this.SendMessage(isUploading);
	}

	private bool IsAnyDriveUploading()
	{
		return _driveRepository.GetAllDrives()
			.Any(drive => drive.FileSystemStatusCheck.GetStatus().UploadStatus == UploadStatus.Busy);
	}

	private void SendMessage(bool isUploading)
	{
		var messageType = isUploading ? "blockPowerSave" : "unblockPowerSave";

		try
		{
			_ipcMessageSender.SendMessage(
				new IpcMessage
				{
					id = Guid.NewGuid().ToString(),
					type = messageType,
					body = new JsonObject(),
				}
			);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to send {MessageType} IPC message", messageType);
		}
	}
}
