/*
 * Generates network load by downloading from and uploading to Cloudflare's speed-test endpoints in
 * loops that run until the token is cancelled. Each loop adds every byte it moves to the caller's
 * ByteCounter as it goes, so throughput can be read while the transfer is still running. Uploads
 * are counted through CountingContent as each piece is written.
 */
using System.Net;

using GarteVia.Core.NetworkTests;

namespace GarteVia.Platform.Network;

/// <summary>
/// Load for the network load test: Cloudflare's public speed-test endpoints.
/// </summary>
public sealed class LoadGenerator : ILoadGenerator
{
	private const string Host = "https://speed.cloudflare.com";
	public const long DownloadBytes = 50_000_000;

	private static readonly HttpClient Client = new(
		new SocketsHttpHandler
		{
			AllowAutoRedirect = false,
			ConnectTimeout = TimeSpan.FromSeconds(10),
			UseProxy = false
		})
	{
		// With no overall timeout, a transfer ends only on cancellation or failure. ConnectTimeout
		// still bounds the time spent connecting.
		Timeout = Timeout.InfiniteTimeSpan
	};

	/// <summary>
	/// Splitting on "//" keeps what follows the scheme, which is the bare host name.
	/// </summary>
	public string Endpoint => $"{Host.Split("//")[1]} (Cloudflare's public speed test)";

	public async Task DownloadUntilCancelledAsync(ByteCounter counted, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(counted);

		byte[] buffer = new byte[80 * 1024];

		while (!cancellationToken.IsCancellationRequested)
		{
			using HttpResponseMessage response = await Client.GetAsync(
				new Uri($"{Host}/__down?bytes={DownloadBytes}"),
				HttpCompletionOption.ResponseHeadersRead,
				cancellationToken).ConfigureAwait(false);

			// A non-success status throws out of the method rather than being retried.
			response.EnsureSuccessStatusCode();

			await using Stream stream =
				await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

			int read;

			// Bytes are counted as each read returns, up to 80 KB at a time. Once a response is
			// exhausted, the outer loop requests another.
			while ((read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
			{
				counted.Add(read);
			}
		}
	}

	public async Task UploadUntilCancelledAsync(ByteCounter counted, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(counted);

		byte[] chunk = new byte[10_000_000];

		while (!cancellationToken.IsCancellationRequested)
		{
			using CountingContent content = new(chunk, counted);
			using HttpResponseMessage response = await Client.PostAsync(
				new Uri($"{Host}/__up"), content, cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Piece by piece rather than in one write, so the counter climbs through
	/// the upload instead of landing at the end of it.
	/// </summary>
	private sealed class CountingContent(byte[] data, ByteCounter counted) : HttpContent
	{
		private const int Piece = 64 * 1024;

		protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
			=> SerializeToStreamAsync(stream, context, CancellationToken.None);

		protected override async Task SerializeToStreamAsync(
			Stream stream, TransportContext? context, CancellationToken cancellationToken)
		{
			int offset = 0;

			while (offset < data.Length)
			{
				int size = Math.Min(Piece, data.Length - offset);
				await stream.WriteAsync(data.AsMemory(offset, size), cancellationToken).ConfigureAwait(false);
				counted.Add(size);
				// For the 10,000,000-byte chunk, 152 full pieces cover 9,961,472 bytes. Math.Min
				// then trims the last piece to 38,528 bytes, and offset overshoots the length,
				// which ends the loop.
				offset += Piece;
			}
		}

		protected override bool TryComputeLength(out long length)
		{
			// A known length lets the body be sent with a Content-Length header instead of
			// chunked.
			length = data.Length;
			return true;
		}
	}
}
