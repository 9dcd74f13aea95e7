/*
 * Asks the server to prepare the download of one package file and returns the prepared download
 * descriptor, in three variants: a plain product file, a file reached through a modId, and a file
 * reached through an updateId. Each variant first gets a session id tied to the destination path
 * and to an identity built from the manifest id and the file. It then posts that id, as both a
 * header and a JSON body field, with the file details. Error responses are mapped to
 * source-changed, retryable or fatal exceptions. A success body must carry data that passes
 * EnsurePreparedManifestMatches before it is returned.
 */
using RenriDex.Core.Models;
using RenriDex.Core.Contracts;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenriDex.Infrastructure.Runtime;

public sealed partial class LaravelProductOperationService : IProductOperationService, IProductUpdateService, IDownloadService, IDisposable
{
    /// <summary>
    /// The route is built from the manifest's AccessId and the file's FileId. Unlike the other two
    /// variants, this one sends through SendWithHeaderTimeoutAsync with ResponseContentRead and
    /// checks the returned URL before using it.
    /// </summary>
    private async Task<PreparedDownloadDto> PrepareProductDownloadAsync(ProductManifest manifest, ProductPackageFile file, string destination, CancellationToken token)
    {
        // A retry for the same file at the same destination goes through
        // GetOrCreateDownloadSessionIdAsync with the same identity inputs, so the session id it
        // sends comes from that shared store.
        var sessionId = await GetOrCreateDownloadSessionIdAsync(destination, DownloadIdentity(manifest.ManifestId, file), token);
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{ra.aaw.Lw()}{manifest.AccessId}{ra.aaw.LX()}{file.FileId}{ra.aaw.Lx()}");
        request.Headers.Authorization = new AuthenticationHeaderValue(ra.aaw.gi(), GetToken());
        request.Headers.TryAddWithoutValidation(ra.aaw.LY(), sessionId);
        // The body repeats the session id and adds the manifest revision and the file's name, size
        // and SHA-256 as the client knows them.
        request.Content = JsonContent.Create(new
        {
            sessionId,
            manifestRevision = manifest.ManifestRevision,
            fileName = file.FileName,
            sizeBytes = file.SizeBytes,
            sha256 = file.Sha256
        }, options: _json);
        using var response = await SendWithHeaderTimeoutAsync(request, HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The error details are read once, before any branching, so that every branch below
            // can use detail.Code and detail.Message.
            var detail = await ReadApiErrorDetailsAsync(response, token);
            // A Conflict whose code matches deletes the stored identity for this destination
            // before throwing. DownloadSourceChangedException is a separate type from
            // RetryableDownloadException, so callers can tell this case apart.
            if (response.StatusCode == HttpStatusCode.Conflict && string.Equals(detail.Code, ra.aaw.Ly(), StringComparison.OrdinalIgnoreCase))
            {
                DeleteStaleDownloadIdentity(destination);
                throw new DownloadSourceChangedException(ra.aaw.LZ());
            }

            // Gone under any code, or this second code under any status, deletes only the session
            // lease and leaves the identity in place. The retryable exception it throws carries no
            // server delay.
            if (response.StatusCode is HttpStatusCode.Gone || string.Equals(detail.Code, ra.aaw.Lz(), StringComparison.OrdinalIgnoreCase))
            {
                DeleteDownloadSessionLease(destination);
                throw new RetryableDownloadException(ra.aaw.lA());
            }

            // For transient statuses, the server's retry delay from GetServerRetryDelay goes into
            // the exception, and detail.Message is appended to the text.
            if (IsTransientPreparationStatus(response.StatusCode))
                throw new RetryableDownloadException(ra.aaw.la() + detail.Message, GetServerRetryDelay(response));

            // Every other status ends as a non-retryable InvalidOperationException that carries
            // the numeric status, for example 403 rather than Forbidden.
            throw new InvalidOperationException($"{ra.aaw.lB()}{(int)response.StatusCode}{ra.aaw.lb()}{detail.Message}");
        }

        var envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<PreparedDownloadDto>>(_json, token);
        // A success status with no envelope, or with null Data, is treated as retryable rather
        // than fatal.
        if (envelope?.Data is null)
            throw new RetryableDownloadException(ra.aaw.lC());
        if (envelope.Data.Url is null || !envelope.Data.Url.IsAbsoluteUri
            || (envelope.Data.Url.Scheme != Uri.UriSchemeHttps && envelope.Data.Url.Scheme != Uri.UriSchemeHttp)
            || string.IsNullOrEmpty(envelope.Data.Url.Host))
        {
            // The null-conditional leaves the scheme empty in the log when Url is null, so logging
            // never throws before the InvalidDataException.
            LogRuntime($"{ra.aaw.lc()}{file.FileName}{ra.aaw.lD()}{envelope.Data.Url?.Scheme}{ra.aaw.av()}");
            throw new InvalidDataException(ra.aaw.ld());
        }
        // Data is returned only after it matches the requested file and destination.
        EnsurePreparedManifestMatches(envelope.Data, file, destination);
        return envelope.Data;
    }

    /// <summary>
    /// Follows the same flow with modId placed in the route. It sends through _api.SendAsync
    /// directly and passes the data to EnsurePreparedManifestMatches without the URL checks.
    /// </summary>
    private async Task<PreparedDownloadDto> PrepareMarketModDownloadAsync(ProductManifest manifest, long modId, ProductPackageFile file, string destination, CancellationToken token)
    {
        var sessionId = await GetOrCreateDownloadSessionIdAsync(destination, DownloadIdentity(manifest.ManifestId, file), token);
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{ra.aaw.Lw()}{manifest.AccessId}{ra.aaw.lE()}{modId}{ra.aaw.LX()}{file.FileId}{ra.aaw.Lx()}");
        request.Headers.Authorization = new AuthenticationHeaderValue(ra.aaw.gi(), GetToken());
        request.Headers.TryAddWithoutValidation(ra.aaw.LY(), sessionId);
        request.Content = JsonContent.Create(new
        {
            sessionId,
            manifestRevision = manifest.ManifestRevision,
            fileName = file.FileName,
            sizeBytes = file.SizeBytes,
            sha256 = file.Sha256
        }, options: _json);
        using var response = await _api.SendAsync(request, token);
        if (!response.IsSuccessStatusCode)
        {
            var detail = await ReadApiErrorDetailsAsync(response, token);
            if (response.StatusCode == HttpStatusCode.Conflict && string.Equals(detail.Code, ra.aaw.Ly(), StringComparison.OrdinalIgnoreCase))
            {
                DeleteStaleDownloadIdentity(destination);
                throw new DownloadSourceChangedException(ra.aaw.le());
            }

            if (response.StatusCode is HttpStatusCode.Gone || string.Equals(detail.Code, ra.aaw.Lz(), StringComparison.OrdinalIgnoreCase))
            {
                DeleteDownloadSessionLease(destination);
                throw new RetryableDownloadException(ra.aaw.lF());
            }

            if (IsTransientPreparationStatus(response.StatusCode))
                throw new RetryableDownloadException(ra.aaw.lf() + detail.Message, GetServerRetryDelay(response));

            throw new InvalidOperationException($"{ra.aaw.lG()}{(int)response.StatusCode}{ra.aaw.lb()}{detail.Message}");
        }

        var envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<PreparedDownloadDto>>(_json, token);
        if (envelope?.Data is null)
            throw new RetryableDownloadException(ra.aaw.lg());
        EnsurePreparedManifestMatches(envelope.Data, file, destination);
        return envelope.Data;
    }

    /// <summary>
    /// Follows the same flow with updateId placed in the route, sending through _api.SendAsync and
    /// skipping the URL checks.
    /// </summary>
    private async Task<PreparedDownloadDto> PrepareUpdateDownloadAsync(ProductManifest manifest, long updateId, ProductPackageFile file, string destination, CancellationToken token)
    {
        var sessionId = await GetOrCreateDownloadSessionIdAsync(destination, DownloadIdentity(manifest.ManifestId, file), token);
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{ra.aaw.Lw()}{manifest.AccessId}{ra.aaw.lH()}{updateId}{ra.aaw.LX()}{file.FileId}{ra.aaw.Lx()}");
        request.Headers.Authorization = new AuthenticationHeaderValue(ra.aaw.gi(), GetToken());
        request.Headers.TryAddWithoutValidation(ra.aaw.LY(), sessionId);
        request.Content = JsonContent.Create(new
        {
            sessionId,
            manifestRevision = manifest.ManifestRevision,
            fileName = file.FileName,
            sizeBytes = file.SizeBytes,
            sha256 = file.Sha256
        }, options: _json);
        using var response = await _api.SendAsync(request, token);
        if (!response.IsSuccessStatusCode)
        {
            var detail = await ReadApiErrorDetailsAsync(response, token);
            if (response.StatusCode == HttpStatusCode.Conflict && string.Equals(detail.Code, ra.aaw.Ly(), StringComparison.OrdinalIgnoreCase))
            {
                DeleteStaleDownloadIdentity(destination);
                throw new DownloadSourceChangedException(ra.aaw.lh());
            }

            if (response.StatusCode is HttpStatusCode.Gone || string.Equals(detail.Code, ra.aaw.Lz(), StringComparison.OrdinalIgnoreCase))
            {
                DeleteDownloadSessionLease(destination);
                throw new RetryableDownloadException(ra.aaw.lI());
            }

            if (IsTransientPreparationStatus(response.StatusCode))
                throw new RetryableDownloadException(ra.aaw.li() + detail.Message, GetServerRetryDelay(response));

            // Joining detail.Message with + after the interpolated prefix produces the same text
            // as interpolating it.
            throw new InvalidOperationException($"{ra.aaw.lJ()}{(int)response.StatusCode}{ra.aaw.lb()}" + detail.Message);
        }

        var envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<PreparedDownloadDto>>(_json, token);
        if (envelope?.Data is null)
            throw new RetryableDownloadException(ra.aaw.lj());
        EnsurePreparedManifestMatches(envelope.Data, file, destination);
        return envelope.Data;
    }
}
