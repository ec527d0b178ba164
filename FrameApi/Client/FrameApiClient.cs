using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Web;
using System.Xml.Linq;
using Auth;
using ConfigurationSupport;
using DateTimeSupport;
using FrameApi.ConflictResolver;
using FrameApi.ExecuteHandler;
using JsonSupport;
using Microsoft.Extensions.Logging;
using Prelude;

namespace FrameApi.Client;

/// <summary>
/// Client for the mounted-storage API. Every call runs through _executeHandler, which supplies the
/// request id, the per-attempt token and the context that catch blocks call Abort on before
/// rethrowing.
/// </summary>
public sealed class FrameApiClient : IFrameApiClient
{
	/// <summary>
	/// These names must match the named HttpClient registrations; IHttpClientFactory hands out an
	/// unconfigured client for a name it does not know.
	/// </summary>
	public const string ApiRequestHttpClientName = "ApiRequestFrameApiClient";
	public const string ContentDownloadHttpClientName = "ContentDownloadFrameApiClient";
	public const string ContentUploadHttpClientName = "ContentUploadFrameApiClient";

	internal readonly JsonSerializerOptions FrameSerializerOptions = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase
		// NOTE: Do NOT set DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
		// By default, nullable properties are always serialized. This is required when clearing metadata
		// by setting a property to null, because the API must receive an explicit null to know to delete it.
		// If we set DefaultIgnoreCondition = WhenWritingNull globally, null values would be omitted,
		// and the API would never see that the client wanted to clear the value.
	};

	/// <summary>
	/// Floor speed used only to stretch the upload timeout in PutAssetContentsRetryConfig; raising
	/// it shortens every upload's MaxRequestDuration.
	/// </summary>
	private static readonly double MinAssumedUploadBytesPerSecond = ByteSize.FromKiloBytes(100.0);
	/// <summary>
	/// The maximum number of times to retry a request that returns a 403 response. We retry on auth-related 403s
	/// because the API seems to return a 403 instead of a 401. 
	/// </summary>
	private const int MaxForbiddenRetries = 5;

	private readonly AppConfig _appConfig;
	private readonly IHttpClientFactory _httpClientFactory;
	private readonly IAuthSessionRepository _authSessionRepo;
	private readonly IExecuteHandler _executeHandler;
	private readonly RetryConfig _defaultRetryConfig;
	private readonly IHeadVersionResolver _headVersionResolver;
	private readonly ILogger<FrameApiClient> _logger;
	private readonly IVersionInfo _version;

	public async Task<List<FrameAssetWithId>> BatchGetAssetByIdsAsync(string accountId, string projectId,
		List<string> assetIds, CancellationToken token)
	{
		// Ids travel in the POST body rather than the query string; include_metadata asks for
		// OpaqueMetadata to be returned.
		var requestUri = $"{_appConfig.FrameApiUrl}/mounted-storage/accounts/{accountId}/projects/{projectId}/assets/bulk?include_metadata=true";
		var requestMethod = HttpMethod.Post;
		var requestBody = new { data = assetIds };

		try
		{
			var allAssets = new List<FrameAssetWithId>();

			var response = await _executeHandler.ExecuteAsync(
				async (context, innerToken) => await MakeHttpRequestAsync<BatchGetAssetByIdsResponse>(requestMethod,
					requestUri, requestBody, context.RequestId, token: innerToken),
				() => $"{requestMethod} {requestUri}; assetIds: {string.Join(", ", assetIds)}", callerCancellationToken: token);

			// Each returned item yields exactly one entry. An id the server returns without an
			// asset is kept with FrameAsset null rather than dropped.
			allAssets.AddRange(response.data.SelectMany(IEnumerable<FrameAssetWithId> (item) =>
			{
				var asset = item.Value;
				if (asset == null)
				{
					return
					[
						new FrameAssetWithId
						{
							Id = item.Id,
							FrameAsset = null
						}
					];
				}

				var opaqueMetadata = OpaqueMetadataWrapper.Deserialize(asset.OpaqueMetadata);
				return
				[
					new FrameAssetWithId
					{
						// An unparsable CreatedAt or UpdatedAt throws FormatException here, and
						// one bad item fails the whole batch.
						Id = item.Id,
						FrameAsset = new FrameAsset
						{
							Id = item.Id,
							ParentFolderId = asset.ParentFolderId,
							Name = asset.Name.Replace('/', ':').Normalize(NormalizationForm.FormC), // Replace `/` with `:` becuase Windows does not support `/`.
							// Normalize using Unicode Normalization Form C (NFC) to look like the version on the server
							// ideally we will have a case-insensitive implementation of the file system,
							// but Normalization handles the Macos decomposition problem we ran into.
							// NOTE: we may have to sometimes send back the NFD normalized names to assets on the server
							Type = FrameAssetTypes.Parse(asset.Type),
							Size = asset.Size ?? 0, // NOTE: we should ONLY see a null size value when `Type` is `folder`
							// And for versions it should only be null when it's an "empty" asset version that hasn't finished uploading
							// with no upload URLs and no Size
							CreatedAt = DateTimeOffset.Parse(asset.CreatedAt),
							LastModifiedAt = asset.LastModifiedAt != null ? DateTimeOffset.Parse(asset.LastModifiedAt) : null,
							UpdatedAt = DateTimeOffset.Parse(asset.UpdatedAt),
							DeletedAt = asset.DeletedAt != null ? DateTimeOffset.Parse(asset.DeletedAt) : null,
							Status = asset.Status,
							OpaqueMetadata = opaqueMetadata
						}
					}
				];
			}));

			return allAssets;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Unable to batch fetch assets in project ({projectId}) from account ({accountId})",
				projectId, accountId);
			throw;
		}
	}

	public async Task<FrameAsset> CompleteBatchAsync(AssetAddress assetAddress, CompleteBatchRequest requestData)
	{
		var requestUri = _appConfig.FrameApiUrl + "/mounted-storage/" + assetAddress.ToApiPathSegment() +
		                 "/complete";
		var requestMethod = HttpMethod.Post;

		try
		{
			var response = await _executeHandler.ExecuteAsync(
				async (context, innerToken) => await MakeHttpRequestAsync<CompleteBatchResponse>(requestMethod,
					requestUri, requestData, context.RequestId, token: innerToken),
				() => $"{requestMethod} {requestUri}; body: {requestData}");

			return response.data.ToFrameAsset();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex,
				"Unable to complete asset batch for {assetId} ({projectId}) from account ({accountId})",
				assetAddress.AssetId, assetAddress.ProjectId, assetAddress.AccountId);
			throw;
		}
	}

	public async Task<CopyUploadPartResponse> CopyUploadPartAsync(Func<Task<CreateUrlBatchResponse.Part>> fetchPart)
	{
		return await _executeHandler.ExecuteAsync(async (context, innerToken) =>
			{
				// The part is fetched inside the retried delegate, so every attempt asks for it
				// again instead of reusing URLs from a failed attempt.
				var powPart = await fetchPart();

				using var client = _httpClientFactory.CreateClient(ContentUploadHttpClientName);

				var requestMessage = new HttpRequestMessage(HttpMethod.Put, powPart.CopyUrl);
				// HTTP Range bounds are inclusive and the code treats CopySourceRange.End as
				// exclusive: Start 0, End 5242880 becomes bytes=0-5242879.
				if (powPart.CopySourceRange != null)
					requestMessage.Headers.Range = new RangeHeaderValue(powPart.CopySourceRange.Start,
					powPart.CopySourceRange.End - 1);

				using var response = await client.SendAsync(requestMessage, innerToken);

				if (!response.IsSuccessStatusCode)
				{
					var responseContent = await TryReadErrorContent(response, token: innerToken);
					throw new HttpRequestException(
						$"Response status code does not indicate success: {(int)response.StatusCode} ({response.ReasonPhrase}). Response body: {responseContent}",
						inner: null, statusCode: response.StatusCode);
				}

				// The copy result's ETag is read from the XML body, not from Headers.ETag.
				var responseBodyStream = await response.Content.ReadAsStreamAsync();
				var etag = ExtractEtagFromResponse(responseBodyStream);
				var responseBody = new CopyUploadPartResponse { Etag = etag };
				return responseBody;
			},
			() => "CopyUploadPartAsync"
		);
	}

	/// <summary>
	/// Returns null when the root has no ETag element in this namespace; an ETag without the
	/// namespace does not match. A non-XML body makes XDocument.Load throw.
	/// </summary>
	private static string? ExtractEtagFromResponse(Stream responseBodyStream)
	{
		var document = XDocument.Load(responseBodyStream);
		var ns = XNamespace.Get("http://s3.amazonaws.com/doc/2006-03-01/");
		var etag = document.Root?.Element(ns + "ETag")?.Value;
		return etag;
	}

	public async Task<FrameAsset> CreateFolderAsync(string accountId, string projectId, string parentAssetId,
		string name,
		OpaqueMetadataWrapper.Parsed? opaqueMetadata)
	{
		var result = await CreateAssetAsync<CreateFolderResponseJson>(accountId, projectId, parentAssetId, isFolder: true,
			name, null, false,
			false,
			opaqueMetadata);
		// Folder creates are read from UpdatedAsset only; unlike files there is no
		// UpdatedVersionStack fallback.
		return result.SourceAsset.UpdatedAsset.ToFrameAsset();
	}

	public async Task<CreateFileResponse> CreateFileAsync(string accountId, string projectId, string parentAssetId,
		string name, OpaqueMetadataWrapper.Parsed? opaqueMetadata)
	{
		var response = await CreateAssetAsync<CreateFileResponseJson>(accountId, projectId, parentAssetId,
			isFolder: false,
			name, null, false, false,
			opaqueMetadata);
		// When UpdatedAsset is absent the first UpdatedVersionStack entry is used; with neither,
		// the call throws.
		var asset = response.SourceAsset.UpdatedAsset?.ToFrameAsset() ??
		            response.SourceAsset.UpdatedVersionStack?[0].ToFrameAsset() ??
		            throw new InvalidOperationException(
			            "CreateAsset response had neither UpdatedAsset nor UpdatedVersionStack");
		return new CreateFileResponse
		{
			Asset = asset,
			Url = response.Url,
			ExpiresAt = response.ExpiresAt,
			ContentType = response.ContentType
		};
	}

	public async Task<CreateFileMultipartResponse> CreateFileMultipartAsync(string accountId, string projectId,
		string parentAssetId, string name, bool originalAssetIdIsZeroBytes,
		string originalAssetId,
		OpaqueMetadataWrapper.Parsed? opaqueMetadata)
	{
		// isMultipart true makes CreateAssetAsync add the X-Upload-Version v2 header; the
		// single-part and folder paths never send it.
		var response = await CreateAssetAsync<CreateFileMultipartResponseJson>(accountId, projectId, parentAssetId,
			isFolder: false,
			name, originalAssetId, true, originalAssetIdIsZeroBytes,
			opaqueMetadata);
		return new CreateFileMultipartResponse
		{
			AssetId = response.AssetId,
			ContentType = response.ContentType,
			Updates = VersionStackUpdates.From(response.SourceAsset, response.OriginalAsset)
		};
	}

	private async Task<TResponse> CreateAssetAsync<TResponse>(string accountId, string projectId,
		string parentAssetId, bool isFolder, string name,
		string? originalAssetId = null, bool isMultipart = false,
		bool originalAssetIdIsZeroBytes = false, OpaqueMetadataWrapper.Parsed? opaqueMetadata = null)
	{
		var requestUri =
			$"{_appConfig.FrameApiUrl}/mounted-storage/accounts/{accountId}/projects/{projectId}/folders/{parentAssetId}/assets";
		var requestMethod = HttpMethod.Post;
		// Names are sent with ':' mapped back to '/', reversing BatchGetAssetByIdsAsync: a local
		// name a:b is created on the server as a/b. Folders send OriginalAssetIdIsZeroBytes as an
		// explicit null, because FrameSerializerOptions keeps nulls.
		var requestData = new DataWrapper<CreateAssetRequest>
		{
			Data = new CreateAssetRequest
			{
				Name = name.Replace(':', '/'),
				Type = isFolder ? "FOLDER" : "FILE",
				OriginalAssetId = originalAssetId,
				OriginalAssetIdIsZeroBytes = isFolder ? null : originalAssetIdIsZeroBytes,
				OpaqueMetadata = opaqueMetadata?.Serialize()
			}
		};

		try
		{
			var response = await _executeHandler.ExecuteAsync(
				async (context, innerToken) =>
				{
					// If this is a multipart file create, add the header that asks for the new batch format.
					Dictionary<string, string>? headers = isMultipart
						? new Dictionary<string, string> { ["X-Upload-Version"] = "v2" }
						: null;
					var responseMessage = await MakeHttpRequestAsync<DataWrapper<TResponse>>(requestMethod, requestUri,
						requestData,
						context.RequestId, headers, innerToken);
					return responseMessage;
				},
				() => $"{requestMethod} {requestUri}; multipart: {isMultipart}, body: {requestData.Data}");

			return response.Data;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex,
				"Unable to create child {assetType} of {parentAssetId} ({projectId}) from account ({accountId})",
				isFolder ? "FOLDER" : "FILE", parentAssetId, projectId, accountId);
			throw;
		}
	}

	public async Task<FrameAsset> CreateSymlinkMetadataForAssetAsync(string accountId, string projectId,
		string assetId, bool isRootedAtVolume, string sourcePath)
	{
		var opaqueMetadata = OpaqueMetadataWrapper.BuildForSymlink(isRootedAtVolume, sourcePath);
		// No conflict handling here: a 409 from SetMetadata propagates as HttpRequestException,
		// unlike the encryption variant.
		var response = await SetMetadata(accountId, projectId, assetId, opaqueMetadata);
		
		return response.Data.ToFrameAsset();
	}

	public async Task<FrameAsset?> CreateEncryptionMetadataForAssetAsync(string accountId, string projectId,
		string assetId,
		byte[] encryptionKey)
	{
		// A 409 means the asset already has opaque metadata; null is returned instead of throwing.
		try
		{
			var opaqueMetadata = OpaqueMetadataWrapper.BuildForEncryption(encryptionKey);
			var response = await SetMetadata(accountId, projectId, assetId, opaqueMetadata);
			return response.Data.ToFrameAsset();
		}
		catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.Conflict)
		{
			return null;
		}
	}

	private async Task<CreateOpaqueMetadataResponseJson> SetMetadata(string accountId, string projectId, string assetId,
		OpaqueMetadataWrapper.Parsed opaqueMetadata)
	{
		var requestMethod = HttpMethod.Post;
		var requestUri =
			$"{_appConfig.FrameApiUrl}/mounted-storage/accounts/{accountId}/projects/{projectId}/assets/{assetId}/opaque-metadata";

		// The body is the serialized metadata string wrapped in data, not the structured object.
		var serializedData = opaqueMetadata.Serialize();
		var requestData = new DataWrapper<string>() { Data = serializedData };
		var response = await _executeHandler.ExecuteAsync<CreateOpaqueMetadataResponseJson>(
			async (retryCtx, innerToken) =>
			{
				try
				{
					return await MakeHttpRequestAsync<CreateOpaqueMetadataResponseJson>(requestMethod, requestUri, requestData,
						retryCtx.RequestId, token: innerToken);
				}
				catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.Conflict)
				{
					// Already has metadata: the caller reads it instead.
					retryCtx.Abort();
					throw;
				}
			},
			() => $"{requestMethod} {requestUri}");
		return response;
	}

	public async Task<string> CreateShareLinkAsync(CreateShareLinkRequest request)
	{
		var requestMethod = HttpMethod.Post;
		var requestUri = _appConfig.FrameApiUrl + "/mounted-storage/" + request.ProjectAddress.ToApiPathSegment() + "/share";
		var requestData = new DataWrapper<ExternalApiModels.CreateShareLinkRequest>
		{
			Data = new ExternalApiModels.CreateShareLinkRequest
			{
				AssetIds = request.AssetIds,
			}
		};

		var response = await _executeHandler.ExecuteAsync( async(context, innerToken) =>
			{
				// Any failure, not only specific status codes, aborts before rethrowing.
				try {
					return await MakeHttpRequestAsync<DataWrapper<CreateShareLinkResponse>>(requestMethod,
						requestUri, requestData, context.RequestId, token: innerToken);
				} catch {
					context.Abort();
					throw;
				}
			},
			() => $"{requestMethod} {requestUri}; body: {requestData.Data}");

		return response.Data.ShareId;
	}

	public async Task<CreateUrlBatchResponse> CreateUrlBatchAsync(AssetAddress assetAddress,
		CreateUrlBatchRequest requestData)
	{
		var requestUri = _appConfig.FrameApiUrl + "/mounted-storage/" + assetAddress.ToApiPathSegment() +
		                 "/batch-urls";
		var requestMethod = HttpMethod.Post;
		try
		{
			var response = await _executeHandler.ExecuteAsync(
				async (context, innerToken) => await MakeHttpRequestAsync<CreateBatchUrlsApiResponse>(requestMethod,
					requestUri, requestData, context.RequestId, token: innerToken),
				() => $"{requestMethod} {requestUri}; body: {requestData}");
			// The response must carry one part per requested part; a mismatch throws before any
			// part is converted.
			if (response.Parts.Count != requestData.Parts.Count)
				throw new Exception(
					$"CreateUrlBatchApiResponse returned unexpected number of parts. Requested: {requestData.Parts.Count}, Received: {response.Parts.Count}");

			var createUrlBatchResponse = new CreateUrlBatchResponse { Parts = [] };
			foreach (var part in response.Parts)
				switch (part)
				{
					// Case order matters: a part with both URLs matches here even when it also has
					// a copy range. A part with neither URLs nor a range throws and fails the
					// whole batch.
					case { UploadUrl: not null, DownloadUrl: not null }:
						createUrlBatchResponse.Parts.Add(new CreateUrlBatchResponse.PartWithUrls
						{
							Number = part.Number,
							ExpiresAt = part.ExpiresAt,
							CopySource = part.CopySource,
							CopyUrl = part.CopyUrl,
							UploadUrl = part.UploadUrl!,
							DownloadUrl = part.DownloadUrl!,
							CopySourceRange = CopySourceRange.Parse(part.CopySourceRange)
						});
						break;
					case { CopySourceRange: not null }:
						createUrlBatchResponse.Parts.Add(new CreateUrlBatchResponse.Part
						{
							Number = part.Number,
							ExpiresAt = part.ExpiresAt,
							CopySource = part.CopySource,
							CopyUrl = part.CopyUrl,
							CopySourceRange = CopySourceRange.Parse(part.CopySourceRange)
						});
						break;
					default:
						throw new Exception(
							$"Unable to parse CreateUrlBatchApiResponse, Number: {part.Number}, CopySource: {part.CopySource}");
				}

			return createUrlBatchResponse;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex,
				"Unable to create batch upload/copy urls for asset {assetId} ({projectId}) from account ({accountId})",
				assetAddress.AssetId, assetAddress.ProjectId, assetAddress.AccountId);
			throw;
		}
	}

	public async Task<FrameAsset> DeleteAssetAsync(DeleteAssetRequest request)
	{
		var requestMethod = HttpMethod.Delete;
		var assetAddress = request.AssetAddress;

		try
		{
			var response = await _executeHandler.ExecuteAsync(
				async (context, innerToken) =>
				{
					try
					{
						return await MakeHttpRequestAsync<DeleteAssetResponseJson>(requestMethod, CreateUri(assetAddress), null, context.RequestId, token: innerToken);
					}
					catch (HttpRequestException httpRequestExceptionException) when
						(httpRequestExceptionException.StatusCode == HttpStatusCode.UnprocessableEntity) // Internally the API returns 409 for delete conflicts
					{
						// "UnprocessableEntity" is how the API reports a conflict. The delete has failed because the asset has
						// updated since the last time we synced it, so the api is rejecting the delete request.
						// We need to handle this conflict and do a proper conflict resolution before re-attempting the delete

						// First we get the current version stack from the api,
						var versionStack = await GetVersionStackAsync(accountId: assetAddress.AccountId,
							projectId: assetAddress.ProjectId, assetId: assetAddress.AssetId, innerToken);

						// The delete is retried once, on the address the resolver picks from the
						// current version stack. An exception thrown anywhere in this catch block
						// bypasses the catch below, so it leaves without Abort.
						var deleteResolver = new DeleteResolver(this._version);
						// Then we rebase the delete on top of the HEAD asset
						var destination = deleteResolver.RebaseOnHead(
							sourceAddress: assetAddress,
							targetVersionStack: versionStack);
						// The resolver now has determined a valid address to delete

						// Then we retry the delete on that address
						var patchResponse = await MakeHttpRequestAsync<DeleteAssetResponseJson>(requestMethod, CreateUri(destination.SourceAddress),
							null, context.RequestId, token: innerToken);
						
						return patchResponse;
					}
					catch
					{
						context.Abort();
						throw;
					}
				},
				() => $"{requestMethod} {CreateUri(assetAddress)}");

			return response.Data.ToFrameAsset();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Unable to rename asset {assetId} ({projectId}) from account ({accountId})",
				request.AssetAddress.AssetId, request.AssetAddress.ProjectId, request.AssetAddress.AccountId);
			throw;
		}

		string CreateUri(AssetAddress address)
		{
			// Delete targets the asset path itself, with no action suffix.
			return _appConfig.FrameApiUrl + "/mounted-storage/" + address.ToApiPathSegment();
		}
	}

	public FrameApiClient(AppConfig appConfig, IHttpClientFactory httpClientFactory, IAuthSessionRepository authSessionRepo,
		IExecuteHandler executeHandler, RetryConfig defaultRetryConfig, IHeadVersionResolver headVersionResolver,
		ILogger<FrameApiClient> logger, IVersionInfo versionInfo)
	{
		_appConfig = appConfig;
		_httpClientFactory = httpClientFactory;
		_authSessionRepo = authSessionRepo;
		_executeHandler = executeHandler;
		_defaultRetryConfig = defaultRetryConfig;
		_headVersionResolver = headVersionResolver;
		_logger = logger;
		_version = versionInfo;
	}

	internal async Task<TResult> MakeHttpRequestAsync<TResult>(HttpMethod method, string requestUri,
		object? requestData,
		string requestId, Dictionary<string, string>? additionalHeaders = null,
		CancellationToken token = default)
	{
		additionalHeaders ??= [];
		// The session is read on every call, so each attempt uses whatever token the repository
		// returns then; a null session throws NullReferenceException at the header below.
		var session = await _authSessionRepo.GetAuthSessionAsync();

		var requestMessage = new HttpRequestMessage(method, requestUri)
		{
			Headers =
			{
				Authorization = new AuthenticationHeaderValue("Bearer", session!.AccessToken),
				UserAgent = { new ProductInfoHeaderValue("lanlerio-fs", _version.Version) }
			}
		};

		requestMessage.Headers.Add("x-lanlerio-fs-request-id", requestId);

		// GET and DELETE pass null and send no body; every body uses FrameSerializerOptions, so
		// nulls are sent explicitly.
		if (requestData != null)
			requestMessage.Content = JsonContent.Create(requestData, options: FrameSerializerOptions);

		if (_appConfig.FramePreviewEnvironment != null)
			requestMessage.Headers.Add("X-Preview-Environment", _appConfig.FramePreviewEnvironment);

		foreach (var header in additionalHeaders) requestMessage.Headers.Add(header.Key, header.Value);

		using var httpClient = _httpClientFactory.CreateClient(ApiRequestHttpClientName);
		using var response = await httpClient.SendAsync(requestMessage, token);
		if (!response.IsSuccessStatusCode)
		{
			var responseContent = await TryReadErrorContent(response, token: token);
			throw new HttpRequestException(
				$"Response status code does not indicate success: {(int)response.StatusCode} ({response.ReasonPhrase}). Response body: {responseContent}",
				inner: null, statusCode: response.StatusCode);
		}

		// Unit callers get default without the body being read or parsed.
		if (typeof(TResult) == typeof(Unit))
			return default!;

		// Responses are parsed by Json.Parse, not with FrameSerializerOptions. The body read
		// ignores the token, so cancelling after the status arrives does not interrupt it.
		return Json.Parse<TResult>(await response.Content.ReadAsStringAsync(CancellationToken.None));
	}

	private static async Task<string?> TryReadErrorContent(HttpResponseMessage response, CancellationToken token)
	{
		try
		{
			return await response.Content.ReadAsStringAsync(token);
		}
		catch
		{
			// We only needed the response content for error messages, so let's swallow any exceptions.
			return null;
		}
	}

	private static string? ExtractNextPageToken(string? nextLink)
	{
		// The next link is relative; prefixing a scheme and host makes it an absolute Uri so its
		// query can be read. Example: /assets?page_size=10&after=abc gives abc; a link without
		// after gives null, which ends paging.
		if (nextLink == null) return null;
		var uri = new Uri("http://foo" + nextLink);
		var qs = HttpUtility.ParseQueryString(uri.Query);
		return qs["after"];
	}

	public async Task<FrameAsset> GetAssetByIdAsync(string accountId, string projectId, string assetId,
		CancellationToken outerCancellationToken = default)
	{
		var requestMethod = HttpMethod.Get;
		var requestUri =
			$"{_appConfig.FrameApiUrl}/mounted-storage/accounts/{accountId}/projects/{projectId}/assets/{assetId}?include_metadata=true";

		var response = await _executeHandler.ExecuteAsync(
			async (context, innerToken) => await MakeHttpRequestAsync<GetAssetResponse>(requestMethod, requestUri,
				requestData: null, requestId: context.RequestId, token: innerToken),
			() => $"{requestMethod} {requestUri}", outerCancellationToken);
		return response.data.ToFrameAsset();
	}

	public async Task<Stream> GetAssetContentsAsync(GetAssetDownloadUrl getUrl, string? assetId,
		RangeHeaderValue? range = null)
	{
		var forbiddenCount = 0;
		return await _executeHandler.ExecuteAsync(
			async (context, innerToken) =>
			{
				try
				{
					// Use the api to get the content URLs for this call.
					var downloadUrl = await getUrl(false);
					// getUrl is called inside the delegate, so every attempt fetches a download
					// URL again.
					using var downloadHttpClient = _httpClientFactory.CreateClient(ContentDownloadHttpClientName);
					// Set up the request.
					var requestMessage = new HttpRequestMessage(HttpMethod.Get, downloadUrl.Url)
					{
						Headers = { IfNoneMatch = { EntityTagHeaderValue.Any } }
					};
					if (range != null) requestMessage.Headers.Range = range;
					// The response is not disposed: its content stream is returned and the caller
					// owns it.
					var response = await downloadHttpClient.SendAsync(requestMessage, innerToken);
					// Only a 404 from a URL matching FrameCdnUrlRegex becomes DownloadException,
					// which lands in the general catch below; a 404 elsewhere becomes
					// HttpRequestException via EnsureSuccessStatusCode.
					if (response.StatusCode == HttpStatusCode.NotFound &&
					    _appConfig.FrameCdnUrlRegex.Match(downloadUrl.Url).Success)
						throw new DownloadException(
							$"Download url ({downloadUrl.Url}) returned `NotFound` exception, assuming file doesn't exist in CDN.");

					response.EnsureSuccessStatusCode();
					var responseContent = await response.Content.ReadAsStreamAsync(innerToken);
					return responseContent;
				}
				catch (HttpRequestException e)
				{
					// Abort runs for every HttpRequestException, including the forbidden case that
					// then throws TaskNeedsRestatException.
					context.Abort();
					// Handle 403 forbidden downloads responses to handle race conditions.
					if (e is
					    {
						    StatusCode: HttpStatusCode.Forbidden, InnerException: not null
					    } httpRe
					    && httpRe.InnerException is ArgumentException
					    { ParamName: "start" } start)
					{
						// forbiddenCount lives outside the delegate, so it accumulates across
						// every invocation within this call. With MaxForbiddenRetries 5, counts 1
						// to 4 throw TaskNeedsRestatException and the fifth rethrows the original
						// exception.
						forbiddenCount++;
						if (forbiddenCount < MaxForbiddenRetries)
							throw new TaskNeedsRestatException(
								$"GetAssetContentsAsync FORBIDDEN; Reason: {start.Message}. Count: {forbiddenCount}",
								forbiddenCount,
								false, context.Metrics.StartTime.AddMinutes(10), start);
					}

					throw;
				}
				catch
				{
					context.Abort();
					throw;
				}
			}, () => $"{nameof(GetAssetContentsAsync)}; AssetId: {assetId}, Range: {range}",
			retryConfig: null);
	}

	public async Task<Stream> GetAssetPartContentsAsync(Func<Task<CreateUrlBatchResponse.PartWithUrls>> fetchPart,
		RangeHeaderValue? range)
	{
		return await _executeHandler.ExecuteAsync(async (context, innerToken) =>
			{
				// Each attempt fetches the part again; the response stays undisposed because its
				// stream is returned to the caller.
				var powPart = await fetchPart();
				using var client = _httpClientFactory.CreateClient(ContentDownloadHttpClientName);

				var requestMessage = new HttpRequestMessage(HttpMethod.Get, powPart.DownloadUrl);
				if (range != null) requestMessage.Headers.Range = range;

				var response = await client.SendAsync(requestMessage, innerToken);

				if (!response.IsSuccessStatusCode)
				{
					var responseContent = await TryReadErrorContent(response, token: innerToken);
					throw new HttpRequestException(
						$"Response status code does not indicate success: {(int)response.StatusCode} ({response.ReasonPhrase}). Response body: {responseContent}",
						inner: null, statusCode: response.StatusCode);
				}

				var responseBodyStream = await response.Content.ReadAsStreamAsync(innerToken);
				return responseBodyStream;
			},
			() => $"GetAssetPartContentsAsync; ");
	}

	public async Task<AssetDownloadUrl> GetAssetDownloadUrlAsync(string accountId, string projectId,
		string assetId)
	{
		var requestMethod = HttpMethod.Get;
		var requestUri =
			$"{_appConfig.FrameApiUrl}/mounted-storage/accounts/{accountId}/projects/{projectId}/assets/{assetId}/download-url";

		var response = await _executeHandler.ExecuteAsync(
			async (context, innerToken) => await MakeHttpRequestAsync<DataWrapper<GetDownloadUrlResponse>>(requestMethod,
				requestUri,
				requestData: null, requestId: context.RequestId, token: innerToken),
			() => $"{requestMethod} {requestUri}");
		// expiresAt must be a parseable date; DateTimeOffset.Parse throws otherwise.
		return new AssetDownloadUrl
		{
			Url = response.Data.url,
			ExpiresAt = DateTimeOffset.Parse(response.Data.expiresAt)
		};
	}

	public async Task<List<FrameAsset>> GetFolderChildrenAsync(string accountId, string projectId, string? folderId,
		CancellationToken outerCancellationToken = default)
	{
		try
		{
			var allAssets = new List<FrameAsset>();
			string? pageToken = null;
			// Pages are fetched until the next link has no after token. All pages are collected
			// before returning, so a failure on any page throws and discards the earlier ones.
			do
			{
				var requestMethod = HttpMethod.Get;
				var requestUri =
					$"{_appConfig.FrameApiUrl}/mounted-storage/accounts/{accountId}/projects/{projectId}/folders/{folderId}/assets?page_size=2000&include_metadata=true";
				if (pageToken != null) requestUri += "&after=" + pageToken;

				var response = await _executeHandler.ExecuteAsync(
					async (context, innerToken) => await MakeHttpRequestAsync<GetAssetListResponse>(requestMethod,
						requestUri,
						requestData: null, requestId: context.RequestId, token: innerToken),
					() => $"{requestMethod} {requestUri}", outerCancellationToken);
				allAssets.AddRange(response.data.Select((asset) => asset.ToFrameAsset(folderId)));
				pageToken = ExtractNextPageToken(response.links?.next);
			} while (pageToken != null);

			return allAssets;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Unable to fetch children of ({folderId}) in project ({projectId}) from account ({accountId})", folderId, projectId, accountId);
			throw;
		}
	}
	public async Task<FrameProject> GetProjectAsync(string accountId, string projectId)
	{
		var requestMethod = HttpMethod.Get;
		var requestUri = $"{_appConfig.FrameApiUrl}/mounted-storage/accounts/{accountId}/projects/{projectId}";
		try
		{

			var response = await _executeHandler.ExecuteAsync(
				async (context, innerToken) =>
				{
					try
					{
						return await MakeHttpRequestAsync<DataWrapper<GetProjectResponse>>(HttpMethod.Get,
							requestUri,
							requestData: null, requestId: context.RequestId, token: innerToken);
					}
					catch (Exception ex) when (ex is
					                           HttpRequestException
					                           {
						                           StatusCode: HttpStatusCode.Unauthorized
						                                       or HttpStatusCode.Forbidden
						                                       or HttpStatusCode.NotFound
						                                       or HttpStatusCode.UnprocessableEntity
					                           }
					                           or Auth.NotAuthorizedException or ProxyAuthenticationException)
					{
						// Auth failures, 404 and 422 abort; other errors are rethrown to the
						// handler without Abort.
						context.Abort();
						throw;
					}
				},
				() => $"{requestMethod} {requestUri}");

			return new FrameProject()
			{
				ProjectId = response.Data.ProjectId,
				Name = response.Data.Name,
				RootAssetId = response.Data.RootAsset.Id,
				RootAssetUpdatedAt = DateTimeOffset.Parse(response.Data.RootAsset.UpdatedAt)
			};
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Unable to fetch project ({projectId}) from account ({accountId})", projectId,
				accountId);
			throw;
		}
	}

	public async Task<List<FrameAsset>> GetVersionStackAsync(string accountId, string projectId,
		string assetId,
		CancellationToken outerCancellationToken = default)
	{
		var allAssetsInResponse = new List<AssetJson>();
		string? pageToken = null;
		List<FrameAsset> stackToReturn;
		do
		{
			var requestMethod = HttpMethod.Get;
			var requestUri =
				$"{_appConfig.FrameApiUrl}/mounted-storage/accounts/{accountId}/projects/{projectId}/assets/{assetId}/versions?page_size=10&include_metadata=true";
			if (pageToken != null) requestUri += "&after=" + pageToken;

			var response = await _executeHandler.ExecuteAsync(
				async (context, innerToken) =>
				{
					try
					{
						return await MakeHttpRequestAsync<GetVersionStackResponse>(requestMethod,
							requestUri, requestData: null, requestId: context.RequestId, token: innerToken);
					}
					catch (Exception ex) when (ex is
					                           HttpRequestException
					                           {
						                           StatusCode: HttpStatusCode.Unauthorized
						                                       or HttpStatusCode.Forbidden
						                                       or HttpStatusCode.NotFound
						                                       or HttpStatusCode.UnprocessableEntity
					                           }
					                           or ProxyAuthenticationException)
					{
						context.Abort();
						throw;
					}
				},
				() => $"{requestMethod} {requestUri}", outerCancellationToken);

			// pageToken is set before scanning so the break below can clear it and stop paging.
			pageToken = ExtractNextPageToken(response.links?.next);

			foreach (var asset in response.data)
			{
				allAssetsInResponse.Add(asset);

				// Stop fetching pages when we've found an asset that has been transcoded or uploaded.
				// The version stack endpoint used to only return these asset versions anyway,
				// now they return all assets, including "empty" assets that don't have an opaque metadata
				// string yet, mimicking v4 behaviour.
				if (asset.Status is "uploaded" or "transcoded")
				{
					pageToken = null;
					break;
				}
			}
		} while (pageToken != null);

		stackToReturn =
			[
				.. allAssetsInResponse.Select((asset) => asset.ToFrameAsset())
			];
	
		return DeduplicateVersionStack(stackToReturn);
	}

	private List<FrameAsset> DeduplicateVersionStack(List<FrameAsset> stack)
	{
		// Keeps the first occurrence of each Id and preserves order; later duplicates are only
		// logged.
		HashSet<string> ids = new();
		List<FrameAsset> result = new();
		foreach (var asset in stack)
		{
			if (ids.Add(asset.Id))
			{
				result.Add(asset);
			}
			else
			{
				_logger.LogInformation("Version stack contains duplicate asset: {}", asset);
			}
		}

		return result;
	}

	public async Task<VersionStackUpdates> MoveAssetAsync(MoveAssetRequest request)
	{
		var requestMethod = HttpMethod.Post;
		var assetAddress = request.AssetAddress;

		var requestData = new DataWrapper<ExternalApiModels.MoveAssetRequest>
		{
			Data = new ExternalApiModels.MoveAssetRequest
			{
				DestinationParentId = request.DestinationParentId,
				OriginalAssetId = request.OriginalDestinationAssetId,
			}
		};

		try
		{
			var result = await _executeHandler.ExecuteAsync(
				async (context, innerToken) =>
				{
					try
					{
						return await MakeHttpRequestAsync<DataWrapper<MoveAssetResponseJson>>(requestMethod, CreateUri(assetAddress),
							requestData, requestId: context.RequestId, token: innerToken);
					}
					catch (HttpRequestException httpRequestExceptionException) when
						(httpRequestExceptionException.StatusCode == HttpStatusCode.UnprocessableEntity) // Internally the API returns 409 for move conflicts
					{
						// "UnprocessableEntity" is how the API reports a conflict. The move has failed because the asset has
						// updated since the last time we synced it or the destination has changed, so the api is rejecting the move request.
						// We need to handle this conflict and do a proper conflict resolution before re-attempting the move

						// First we get the current version stack from the api,
						var versionStack = await GetVersionStackAsync(accountId: assetAddress.AccountId, projectId: assetAddress.ProjectId, assetId: assetAddress.AssetId, innerToken);

						var moveResolver = new MoveResolver(this._version);
						// Then we rebase the move on top of the HEAD asset
						var destination = moveResolver.RebaseOnHead(
							assetAddress: assetAddress,
							destParentId: request.DestinationParentId,
							originalDestAssetId: request.OriginalDestinationAssetId ?? FrameAsset.RootVersionAssetId,
							targetVersionStack: versionStack,
							versionNameSuffix: request.DesiredVersionNameSuffix);
						// The resolver now has determined a valid address to move from and an address to move to

						// Then we perform a first move out of the way
						if (destination.MustMove)
						{
							// Step one moves the source under DestAddress with no original id.
							// Step two must address the asset as the first response reports it,
							// then places it under the requested parent with DestAddress as its
							// original asset.
							var patchResponse = await MakeHttpRequestAsync<DataWrapper<MoveAssetResponseJson>>(requestMethod,
								CreateUri(destination.SourceAddress),
								new DataWrapper<ExternalApiModels.MoveAssetRequest>
								{
									Data = new ExternalApiModels.MoveAssetRequest()
									{
										DestinationParentId = destination.DestAddress!.AssetId,
										OriginalAssetId = null,
									}
								}, requestId: context.RequestId, token: innerToken);

							// And finally we perform a move to put the asset into the right spot in the version stack
							var moveResponse = await MakeHttpRequestAsync<DataWrapper<MoveAssetResponseJson>>(requestMethod,
								CreateUri(patchResponse.Data.SourceAsset.ToAssetAddress()!),
								new DataWrapper<ExternalApiModels.MoveAssetRequest>
								{
									Data = new ExternalApiModels.MoveAssetRequest()
									{
										DestinationParentId = request.DestinationParentId,
										OriginalAssetId = destination.DestAddress!.AssetId,
									}
								}, requestId: context.RequestId, token: innerToken);

							// Delays are recorded only on this conflict path and only for
							// MoveSource downloaded or uploaded; a missing entry stores null.
							var networkDelay = context.RequestId == null
								? null
								: context.Metrics.MovesNetworkDelays.GetValueOrDefault(context.RequestId);
							// Store delay from the successful move
							switch (request.MoveSource)
							{
								case "downloaded":
									{
										var delay = networkDelay == null ? (TimeSpan?)null : networkDelay.Value.Period;
										context.Metrics.LatestDownloadNetworkDelay = delay;
										break;
									}
								case "uploaded":
									{
										var delay = networkDelay == null ? (TimeSpan?)null : networkDelay.Value.Period;
										context.Metrics.LatestUploadNetworkDelay = delay;
										break;
									}
							}

							return moveResponse;
						}

						// Without MustMove the original 422 is rethrown; like any throw from this
						// catch block, it skips the catch below and leaves without Abort.
						throw;
					}
					catch
					{
						context.Abort();
						throw;
					}
				},
				() => $"{requestMethod} {CreateUri(assetAddress)}; body: {requestData.Data}");

			return VersionStackUpdates.From(result.Data.SourceAsset, result.Data.OriginalAsset);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Unable to move asset {assetId} to {destinationId} ({projectId}) from account ({accountId})",
				request.AssetAddress.AssetId, request.DestinationParentId, request.AssetAddress.ProjectId, request.AssetAddress.AccountId);
			throw;
		}

		string CreateUri(AssetAddress address)
		{
			return _appConfig.FrameApiUrl + "/mounted-storage/" + address.ToApiPathSegment() + "/move";
		}
	}

	/// <summary>
	/// Return a retry config to use with calls made using <see cref="PutAssetContentsAsync"/>.
	/// This config has a longer <see cref="RetryConfig.MaxRequestDuration"/> than the default
	/// to avoid retrying long-running uploads.
	/// </summary>
	public RetryConfig PutAssetContentsRetryConfig(long contentLength)
	{
		// MaxRequestDuration is 10 minutes plus one second per 100 KB of content: 50 MB adds about
		// 500 seconds, roughly 18 minutes in all, and an empty body gets exactly 10 minutes. Every
		// other field comes from the default config.
		return _defaultRetryConfig with
		{
			// Use a minimum transfer speed and the content length to increase the request timeout.
			// BUT make sure it's at least the default timeout. (MinAssumedUploadBytesPerSecond is also used to set `UploadPart.WithSpeed(...)`
			// MinAssumedUploadBytesPerSecond, however, must be kept in sync with the minimum read speed in MultipartUploader.
			// client flags the upload process as "stalled" if it goes less than 20s without reading in at least 1 MB since the last successful read,
			// which amounts to 50KB/s. We'll assume a minimum transfer speed of 100KB/s to set a safe margin between those.
			MaxRequestDuration = TimeSpan.FromMinutes(10) +
			                     TimeSpan.FromSeconds(contentLength / MinAssumedUploadBytesPerSecond)
		};
	}

	/// <summary>
	/// Unlike part uploads, a 403 here is thrown as HttpRequestException, and no checksum is
	/// passed, so the ETag is never checked.
	/// </summary>
	public Task PutAssetContentsAsync(string putUrl, string contentType, Stream contents)
	{
		// NOTE: unlike `PutAssetPartContentsAsync` we DON'T include the "x-amz-checksum-sha256" header checksum,
		// because AND we DON'T validate the ETag matches the real MD5 here, because the `putUrl` as returned by
		// `CreateFile` is for a single-part file.
		return PutObjectContentsAsync(() => Task.FromResult(putUrl),
			contentType,
			new Dictionary<string, string> { ["x-amz-acl"] = "private" },
			contents, null, [
				HttpStatusCode.Unauthorized, HttpStatusCode.NotFound, HttpStatusCode.Forbidden,
				HttpStatusCode.UnprocessableEntity
			]);
	}

	public async Task PutAssetPartContentsAsync(Func<Task<CreateUrlBatchResponse.PartWithUrls>> fetchPart,
		string contentType, Stream contents, Func<Checksum> checksumFunc, string? additionalDescription = null)
	{
		// The URL comes from fetchPart on each attempt. 403 is not in this list, so it becomes
		// RetrySameTargetException; checksumFunc runs only after a successful PUT.
		await PutObjectContentsAsync(async () =>
		{
			var powPart = await fetchPart.Invoke();
			return powPart.UploadUrl;
		}, contentType, [], contents, checksumFunc, [
			HttpStatusCode.Unauthorized, HttpStatusCode.NotFound, HttpStatusCode.UnprocessableEntity
		], additionalDescription);
	}

	/// <summary>
	/// Codes in notRetryableCodes surface as HttpRequestException carrying the status; every other
	/// failure becomes RetrySameTargetException. contents.Length is read for both the request and
	/// the retry config, so the stream must report its length.
	/// </summary>
	private async Task PutObjectContentsAsync(Func<Task<string>> fetchPutUrl, string contentType,
		Dictionary<string, string> headers,
		Stream contents, Func<Checksum>? checksumFn, List<HttpStatusCode> notRetryableCodes,
		string? additionalDescription = null)
	{
		var description = additionalDescription != null
			? $"{nameof(PutObjectContentsAsync)} {additionalDescription}"
			: nameof(PutObjectContentsAsync);
		await _executeHandler.ExecuteAsync(async (context, innerToken) =>
		{
			// We create a new client for each request because the timeout is GLOBAL for the whole client lifetime,
			// which affects our ability to catch timeout exceptions.
			// Using a named client with a request handler instance makes it take in charge the lifetime of the connection for us and avoid issues like DNS caching (we don't have a DNS, but might in the future).
			using var httpClient = _httpClientFactory.CreateClient(ContentUploadHttpClientName);

			// A retry must send the content from its start again, not the rest a failed attempt left.
			if (contents.CanSeek) contents.Position = 0;
			// The URL is fetched after the rewind and on every attempt, so a retry can use a
			// different URL than the failed one.
			var putUrl = await fetchPutUrl();
			using var response = await httpClient.PutAsync(putUrl,
				new StreamContent(contents)
				{
					Headers = { ContentType = new MediaTypeHeaderValue(contentType) }
				}.WithLength(contents.Length).WithHeaders(headers), innerToken);

			if (!response.IsSuccessStatusCode)
			{
				var responseContent = await TryReadErrorContent(response, token: innerToken);

				// Don't retry upload if it's going to be an auth issue or other error that can be resolved with the target restating.
				if (notRetryableCodes.Contains(response.StatusCode))
					throw new HttpRequestException(
						$"Response status code does not indicate success: {(int)response.StatusCode} ({response.ReasonPhrase}). Response body: {responseContent}",
						inner: null, statusCode: response.StatusCode);

				throw new RetrySameTargetException(
					$"Response status code does not indicate success: {(int)response.StatusCode} ({response.ReasonPhrase}). Response body: {responseContent}");
			}

			// Runs only after a success; a mismatch throws a plain Exception from inside the
			// delegate.
			if (checksumFn != null) ValidateEtagChecksum(checksumFn(), response);
		}, () => description, retryConfig: PutAssetContentsRetryConfig(contents.Length));
	}

	private static void ValidateEtagChecksum(Checksum? checksum, HttpResponseMessage response)
	{
		EntityTagHeaderValue? expectedEtag = null;
		// The checksum is wrapped in quotes to form a strong ETag. EntityTagHeaderValue.Equals
		// compares the tag exactly and the weak flag, so the server's ETag must match character
		// for character. A null checksum only checks that an ETag exists.
		if (checksum != null) expectedEtag = EntityTagHeaderValue.Parse($"\"{checksum.Value}\"");

		if (response.Headers.ETag == null)
			throw new Exception("Missing Etag from put response");

		if (expectedEtag != null && !response.Headers.ETag.Equals(expectedEtag))
			throw new Exception("Checksum does not match Etag");
	}

	private async Task<IReadOnlyList<FrameAsset>> GetAssetOrVersionStackByIdAsync(string accountId, string projectId,
		string assetId)
	{
		var thisAsset = await GetAssetByIdAsync(accountId, projectId, assetId);
		// Anything but a version stack comes back as a one-item list; version stacks go through
		// the paged, status-limited GetVersionStackAsync.
		if (thisAsset.Type != FrameAssetTypes.VersionStack) return [thisAsset];

		return await GetVersionStackAsync(accountId, projectId, assetId);
	}

	public async Task<VersionStackUpdates> RenameAssetAsync(RenameAssetRequest request)
	{
		var requestMethod = HttpMethod.Patch;
		var assetAddress = request.AssetAddress;
		var requestData = new DataWrapper<ExternalApiModels.RenameAssetRequest>
		{
			Data = new ExternalApiModels.RenameAssetRequest
			{
				// Map `:` back to `/`, because Windows does not support `/` and names are stored with `:` locally.
				Name = request.NewName.Replace(':', '/'),
				OriginalAssetId = request.OriginalDestinationAssetId
			}
		};

		try
		{
			var result = await _executeHandler.ExecuteAsync(
				async (context, innerToken) =>
				{
					try
					{
						return await MakeHttpRequestAsync<DataWrapper<RenameAssetResponseJson>>(requestMethod, CreateUri(assetAddress),
							requestData,
							requestId: context.RequestId, token: innerToken);
					}
					catch (HttpRequestException httpRequestExceptionException) when
						(httpRequestExceptionException.StatusCode == HttpStatusCode.UnprocessableEntity) // Internally the API returns 409 for rename conflicts
					{
						// "UnprocessableEntity" is how the API reports a conflict. The rename has failed because the asset has
						// updated since the last time we synced it, so the api is rejecting the rename.
						// We need to handle this conflict and do a proper conflict resolution before re-attempting the rename

						// First we get the current version stack from the api,
						var versionStack = await GetVersionStackAsync(accountId: assetAddress.AccountId, projectId: assetAddress.ProjectId, assetId: assetAddress.AssetId, innerToken);

						// The retry reuses the same body, OriginalAssetId included, on the
						// resolved address. As in DeleteAssetAsync, an exception thrown in this
						// catch block leaves without Abort.
						var renameResolver = new RenameResolver(this._version);
						// Then we rebase the rename on top of the HEAD asset
						var destination = renameResolver.RebaseOnHead(
							sourceAddress: assetAddress,
							targetVersionStack: versionStack);
						// The resolver now has determined a valid address to do a PATCH from

						// Then we perform a PATCH to update the version stack ignoring dependency timestamps
						var patchResponse = await MakeHttpRequestAsync<DataWrapper<RenameAssetResponseJson>>(requestMethod, CreateUri(destination.SourceAddress),
							requestData, requestId: context.RequestId, token: innerToken);

						return patchResponse;
					}
					catch
					{
						context.Abort();
						throw;
					}
				},
				() => $"{requestMethod} {CreateUri(assetAddress)}; body: {requestData.Data}");

			return VersionStackUpdates.From(result.Data.SourceAsset, result.Data.OriginalAsset);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Unable to rename asset {assetId} ({projectId}) from account ({accountId})",
				assetAddress.AssetId, assetAddress.ProjectId, assetAddress.AccountId);
			throw;
		}
		string CreateUri(AssetAddress address)
		{
			return _appConfig.FrameApiUrl + "/mounted-storage/" + address.ToApiPathSegment();
		}
	}

	public async Task<FrameAsset> SetLastModifiedAtAsync(SetLastModifiedAtRequest request)
	{
		var requestMethod = HttpMethod.Patch;
		try
		{
			var response = await _executeHandler.ExecuteAsync(
				async (context, innerToken) =>
				{
					// The request is rebuilt inside the delegate on each attempt. No catch here
					// calls Abort, so every failure goes to the handler's own retry rules.
					var assetAddress = request.AssetAddress;
					var requestUri = CreateUri(assetAddress);
					var requestData = new DataWrapper<ExternalApiModels.SetLastModifiedAtRequest>
					{
						Data = new ExternalApiModels.SetLastModifiedAtRequest
						{
							LastModifiedAt = request.LastModifiedAt.ToIsoString()
						}
					};

					return await MakeHttpRequestAsync<SetLastModifiedAtResponseJson>(requestMethod, requestUri,
						requestData,
						requestId: context.RequestId, token: innerToken);
				},
				() => $"{requestMethod} {CreateUri(request.AssetAddress)}");

			return response.Data.ToFrameAsset();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex,
				"Unable to set last modified at for asset {assetId} ({projectId}) from account ({accountId})",
				request.AssetAddress.AssetId, request.AssetAddress.ProjectId, request.AssetAddress.AccountId);
			throw;
		}

		string CreateUri(AssetAddress address)
		{
			return _appConfig.FrameApiUrl + "/mounted-storage/" + address.ToApiPathSegment() +
			       "/set-last-modified-at";
		}
	}

	private record GetDownloadUrlResponse
	{
		public required string url { get; init; }
		public required string expiresAt { get; init; }
	}


	/// <summary>
	/// Envelope for request and response bodies; with FrameSerializerOptions, camelCase sends Data
	/// as data, the same key the anonymous body in BatchGetAssetByIdsAsync writes.
	/// </summary>
	internal record DataWrapper<T>
	{
		public required T Data { get; init; }
	}
}
