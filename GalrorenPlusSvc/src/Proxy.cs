/*
 * Runs a local proxy on a fixed loopback port that handles CONNECT tunnels, a small local status
 * endpoint and plain HTTP forwarding, all through one shared HttpClient. For CONNECT, it ends TLS
 * itself. It uses a per-host certificate signed by a root certificate, which it finds in the
 * machine Root store by a thumbprint read from the registry. It then serves HTTP/2 streams or
 * relays HTTP/1.1 websocket traffic. Each forwarded request goes through GetResponse, which copies
 * headers, blocks video-like responses and sends HTML and common images through ImproveResponse.
 * Go must run first because it sets the root certificate, client and log folder every handler
 * reads; each connection's log rows become a CSV named by its client ID.
 */
using Common;
using Csv;
using Http2;
using Http2.Hpack;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mime;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GalrorenPlusSvc
{
	class Proxy
	{
		/// <summary>
		/// Issuer of every generated host certificate; set once in Go before any client is
		/// accepted.
		/// </summary>
		X509Certificate2 rootCert;
		HttpClient hc;
		/// <summary>
		/// Incremented atomically per accepted connection; the value names that connection's CSV
		/// log and tags its error lines.
		/// </summary>
		int lastClientID;
		string logFolder;
		string errorsLogFile;
		/// <summary>
		/// Headers dropped when the proxy sends a rewritten body, because it writes its own length
		/// and type; compared case-insensitively.
		/// </summary>
		static HashSet<string> skipHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"Content-Length",
			"Transfer-Encoding",
			"Content-Type",
			"Alt-Svc",
		};

		public async Task Go(CancellationToken stoppingToken)
		{
			if (Config.Instance.LogFolder != null)
			{
				// Each run logs into its own timestamped subfolder; time parts use hyphens because
				// colons are not allowed in Windows paths.
				logFolder = Path.Combine(Config.Instance.LogFolder, DateTime.Now.ToString("yyyy-MM-ddTHH-mm-ss"));
				Directory.CreateDirectory(logFolder);

				errorsLogFile = Path.Combine(logFolder, "errors.log");
			}

			try
			{
				string rootCertThumbprint = GetRootCertThumbprint();

				// Single() throws unless exactly one valid certificate matches the thumbprint, so
				// a missing or duplicated root stops the service here.
				using (X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine, OpenFlags.ReadOnly))
					rootCert = store.Certificates.Find(X509FindType.FindByThumbprint, rootCertThumbprint, true).Single();

				// Cookies and redirects are left to the client behind the proxy; decompression
				// lets ImproveResponse read HTML and image bytes directly.
				hc = new HttpClient(new SocketsHttpHandler()
				{
					UseCookies = false,
					AutomaticDecompression = DecompressionMethods.All,
					AllowAutoRedirect = false,
				});

				hc.DefaultRequestHeaders.ExpectContinue = false;

				//-----

				TcpListener tcpListener = new TcpListener(IPAddress.Loopback, 13444);
				tcpListener.Start();

				List<Task> tasks = new List<Task>();
				int added = 0;

				try
				{
					while (!stoppingToken.IsCancellationRequested)
					{
						// On shutdown the token makes the accept throw OperationCanceledException,
						// which ends the loop through the catch below.
						TcpClient tcpClient = await tcpListener.AcceptTcpClientAsync(stoppingToken);
						// The handler task is kept rather than awaited, so the loop can accept the
						// next client at once.
						tasks.Add(ProcessClient(tcpClient, stoppingToken));

						// Every 100th accept prunes finished tasks so the list does not keep every
						// connection ever served.
						if (++added % 100 == 0)
							tasks.RemoveAll(s => s.IsCompleted);
					}
				}
				catch (OperationCanceledException)
				{ }

				await Task.WhenAll(tasks);
			}
			catch (Exception e)
			{
				// Startup and accept failures go to the run's error file when logging is on and to
				// the Windows Application event log, then are rethrown.
				if (errorsLogFile != null)
					File.AppendAllText(errorsLogFile, e.ToString());

				EventLog.WriteEntry("Application", e.ToString());
				throw;
			}
		}

		private async Task ProcessClient(TcpClient client, CancellationToken stoppingToken)
		{
			int clientID = Interlocked.Increment(ref lastClientID);
			// Null when logging is off; the finally block only touches it when logFolder is set.
			List<LogRow> logRows = logFolder == null ? null : new List<LogRow>();

			try
			{
				try
				{
					using (NetworkStream tcpStream = client.GetStream())
					{
						HttpMessage hmReq = await ReadHttpMessage(tcpStream, false);

						if (hmReq.Method == "CONNECT")
						{
							// Host has already had its port split off by ReadHttpMessage; group 1
							// is the name that keys the certificate cache and becomes the
							// certificate's CN and DNS name.
							Match m = Regex.Match(hmReq.Host, @"^([\w-\.]+?)(?::(\d+))?$");
							string host = m.Groups[1].Value;
							// Used only for the websocket upstream; HTTP/2 requests are sent to
							// their :authority instead.
							int port = hmReq.Port ?? 443;

							// The tunnel is acknowledged before TLS starts, because the client
							// sends its TLS hello only after this reply.
							await tcpStream.WriteASCIIAsync("HTTP/1.1 200 OK\r\n\r\n");

							X509Certificate2 cert;

							// The cache is shared by all connections, so lookup and insert happen
							// under one lock and each host gets one certificate per process.
							lock (hostCerts)
								if (!hostCerts.TryGetValue(host, out cert))
								{
									ECDsa ecdsa = ECDsa.Create(ECCurve.CreateFromValue("1.2.840.10045.3.1.7"));

									CertificateRequest csr = new CertificateRequest($"CN={host}", ecdsa, HashAlgorithmName.SHA256);
									// Marks the certificate as an end-entity (not a CA) and limits
									// it to signatures and server authentication.
									csr.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
									csr.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));

									OidCollection oids = new OidCollection();
									oids.Add(new Oid("1.3.6.1.5.5.7.3.1", "Server Authentication"));
									csr.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(oids, false));

									// Links the leaf to the root by the root's key identifier so
									// clients can build the chain to the trusted root.
									csr.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(rootCert, true, false));

									SubjectAlternativeNameBuilder dnsBuilder = new SubjectAlternativeNameBuilder();
									dnsBuilder.AddDnsName(host);
									// Clients match the host against the subject alternative name,
									// so the DNS entry is needed alongside the CN.
									csr.CertificateExtensions.Add(dnsBuilder.Build(false));

									// Backdating a day keeps it valid on a client whose clock runs
									// behind; a random GUID gives a 16-byte serial number.
									cert = csr.Create(rootCert, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(9), Guid.NewGuid().ToByteArray());
									cert = cert.CopyWithPrivateKey(ecdsa);
									// Re-importing through PKCS#12 with persisted machine keys
									// gives a certificate whose private key SslStream can use for
									// the server handshake.
									cert = new X509Certificate2(cert.Export(X509ContentType.Pkcs12), (string)null, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
									hostCerts.Add(host, cert);
								}

							using (SslStream sslStream = new SslStream(tcpStream))
							{
								SslServerAuthenticationOptions ssao = new SslServerAuthenticationOptions()
								{
									ServerCertificate = cert,
									ApplicationProtocols = new List<SslApplicationProtocol>()
									{
										SslApplicationProtocol.Http2,
										SslApplicationProtocol.Http11,
									},
								};
								// ALPN offers HTTP/2 first; the protocol the client picks decides
								// the branch below.
								await sslStream.AuthenticateAsServerAsync(ssao);

								if (sslStream.NegotiatedApplicationProtocol == SslApplicationProtocol.Http2)
								{
									// The HTTP/2 Connection takes separate readable and writable
									// streams, so the TLS stream is split into both halves.
									IoStreamExtensions.CreateStreamsResult streams = sslStream.CreateStreams();

									// true builds a server-side configuration; each incoming
									// stream is handled on the thread pool, and returning true
									// accepts it.
									ConnectionConfiguration cfg = new ConnectionConfigurationBuilder(true)
										.UseStreamListener(stream =>
										{
											Task.Run(() => ProcessHTTP2Stream(stream));
											return true;
										})
										.Build();

									Connection http2Connection = new Connection(cfg,
										streams.ReadableStream,
										streams.WriteableStream);

									// Waits until the HTTP/2 connection ends; service shutdown
									// closes it at once through the token registration.
									using (stoppingToken.Register(() => http2Connection.CloseNow()))
										await http2Connection.Done;
								}
								else
								{
									// Inside the tunnel, HTTP/1.1 is only accepted as a websocket
									// handshake, which is re-read here and replaces the CONNECT
									// message.
									hmReq = await ReadHttpMessage(sslStream, false);
									if (hmReq.Upgrade != "websocket")
										throw new Exception("HTTP/1.1 only expected for websockets.");

									// Opens a separate TLS connection to the real host and port,
									// authenticating that host's certificate as a normal client.
									TcpClient remoteTcpClient = new TcpClient(host, port);
									using (SslStream remoteSSL = new SslStream(remoteTcpClient.GetStream()))
									{
										await remoteSSL.AuthenticateAsClientAsync(host);

										// Rebuilds the handshake from the parsed, lower-cased
										// headers as name:value lines; no body is sent.
										string req = hmReq.Method + " " + hmReq.Path + " HTTP/1.1\r\n" + string.Join("\r\n", hmReq.Headers.Select(s => s.Item1 + ":" + s.Item2)) + "\r\n\r\n";
										await remoteSSL.WriteASCIIAsync(req);

										// Copies bytes in both directions; the tunnel lasts until
										// both copies finish.
										await Task.WhenAll
										(
											remoteSSL.CopyToAsync(sslStream),
											sslStream.CopyToAsync(remoteSSL)
										);
									}
								}
							}
						}
						else if (hmReq.Host == "127.0.0.1")
						{
							// CORS headers let a page from any origin query this local endpoint.
							if (hmReq.Method == "OPTIONS")
							{
								await tcpStream.WriteASCIIAsync("HTTP/1.1 204 No Content\r\nAllow:OPTIONS,GET,POST,CONNECT\r\nAccess-Control-Allow-Origin:*\r\nAccess-Control-Allow-Methods:*\r\nAccess-Control-Allow-Headers:*\r\n\r\n");
							}
							else if (hmReq.Method == "GET")
							{
								if (hmReq.Path == "/version")
								{
									// Content-Length counts characters, which equals bytes only
									// for an ASCII version string.
									await tcpStream.WriteASCIIAsync($"HTTP/1.1 200 OK\r\nAccess-Control-Allow-Origin:*\r\nContent-Length:{Config.Instance.Version.Length}\r\n\r\n{Config.Instance.Version}");
								}
								else
								{
									// Unsupported paths and methods throw; the catch below logs
									// them and the connection closes without a reply.
									throw new NotSupportedException(hmReq.Path);
								}
							}
							else
							{
								throw new NotSupportedException(hmReq.Method);
							}
						}
						else
						{
							if (hmReq.HTTPS)
								throw new Exception("HTTPS without CONNECT");

							// The parsed Path is relative, so it is joined to a base built from
							// Host and Port, defaulting to 80.
							HttpRequestMessage remoteReq = new HttpRequestMessage(new HttpMethod(hmReq.Method), new Uri(new Uri("http://" + hmReq.Host + ":" + (hmReq.Port ?? 80)), hmReq.Path));
							if (hmReq.Body != null) remoteReq.Content = new ByteArrayContent(hmReq.Body);

							// Plain HTTP requests get no log row, and no abort or finalize step is
							// needed on a raw socket.
							await GetResponse
							(
								remoteReq,
								hmReq.Headers,
								null, //logRow
								async (remoteResp, remoteRespBytes, contentType) =>
								{
									await WriteResponseHeaders(remoteResp, remoteRespBytes.Length, contentType);

									await tcpStream.WriteAsync(remoteRespBytes);
								},
								async remoteResp =>
								{
									await WriteResponseHeaders(remoteResp, null, null);

									// Streams the upstream body straight to the client socket
									// until upstream ends.
									remoteResp.Content.ReadAsStream().CopyTo(tcpStream);
								},
								() => { },
								() => Task.CompletedTask
							);
						}

						async Task WriteResponseHeaders(HttpResponseMessage remoteResp, int? contentLength, MediaTypeHeaderValue contentType)
						{
							StringBuilder sb = new StringBuilder($"HTTP/1.1 {(int)remoteResp.StatusCode} {remoteResp.ReasonPhrase}\r\n");

							// For a rewritten body, the length and type headers are removed and
							// replaced below; for a streamed body they stay as upstream sent them.
							List<KeyValuePair<string, IEnumerable<string>>> respHeaders = remoteResp.Headers
								.Concat(remoteResp.Content.Headers)
								.WhereIf(contentLength.HasValue, s => !skipHeaders.Contains(s.Key))
								.Where(s => s.Key != "Transfer-Encoding") // the body goes out de-chunked
								.ToList();

							foreach (KeyValuePair<string, IEnumerable<string>> header in respHeaders)
								foreach (string val in header.Value)
									sb.Append($"{header.Key}: {val}\r\n");

							// For example, a 2000-byte rewritten image ends the block with
							// Content-Length: 2000 and the possibly changed Content-Type.
							if (contentLength.HasValue)
							{
								sb.Append($"Content-Length: {contentLength}\r\n");
								sb.Append($"Content-Type: {contentType}\r\n");
							}

							sb.Append("\r\n");

							await tcpStream.WriteASCIIAsync(sb.ToString());
						}
					}
				}
				catch (IOException)
				{ }
				catch (Exception e)
				{
					// Dropped connections arrive as IOException, including ReadHeaderLine's
					// end-of-stream case, and are ignored above. Other failures are appended here
					// under a lock on the path string so concurrent handlers don't interleave
					// lines.
					if (errorsLogFile != null)
						lock (errorsLogFile)
							File.AppendAllText(errorsLogFile, $"Client ID: {clientID}: {e}");
				}
			}
			finally
			{
				client.Dispose();

				// Writes this connection's rows as one CSV; the lock matters because HTTP/2 stream
				// tasks may still be adding rows.
				if (logFolder != null)
					lock (logRows)
						using (StreamWriter sw = File.CreateText(Path.Combine(logFolder, clientID.ToString() + ".csv")))
							CsvWriter.Write(sw, LogRow.Headers, logRows.Select(s => s.ToArray()), ',', false);
			}

			// Serves one HTTP/2 stream. It reads the headers and body, forwards the request over
			// HTTPS, writes the response back and records a log row.
			async Task ProcessHTTP2Stream(IStream stream)
			{
				LogRow logRow = logFolder == null ? null : new LogRow();

				try
				{
					IEnumerable<HeaderField> headers = await stream.ReadHeadersAsync();

					// First throws if a pseudo-header is missing; the catch below then cancels the
					// stream.
					string method = headers.First(s => s.Name == ":method").Value;
					string authority = headers.First(s => s.Name == ":authority").Value;
					string path = headers.First(s => s.Name == ":path").Value;

					if (logRow != null)
					{
						logRow.Host = authority;
						logRow.Path = path;
					}

					byte[] buf = new byte[4096];
					byte[] body = null;

					// Any non-GET method reads its body until the end-of-stream flag, 4096 bytes
					// at a time.
					if (method != "GET")
					{
						List<byte> bodyBytes = new List<byte>();

						while (true)
						{
							StreamReadResult res = await stream.ReadAsync(new ArraySegment<byte>(buf));
							// Take copies only the bytes read, so a last read of 100 bytes adds
							// 100, not 4096.
							bodyBytes.AddRange(buf.Take(res.BytesRead));

							if (res.EndOfStream)
								break;
						}

						body = bodyBytes.ToArray();
					}

					// The path is normalised to one leading slash before being joined to an https
					// base built from :authority.
					HttpRequestMessage remoteReq = new HttpRequestMessage(new HttpMethod(method), new Uri(new Uri("https://" + authority), "/" + path.TrimStart('/')));
					// An empty body is sent as no content at all.
					if (body != null && body.Length != 0) remoteReq.Content = new ByteArrayContent(body);

					await GetResponse
					(
						remoteReq,
						headers.Select(s => (s.Name, s.Value)),
						logRow,
						async (remoteResp, remoteRespBytes, contentType) =>
						{
							await WriteHeaders(true, remoteResp, contentType);

							// false keeps the stream open; finalize closes it after the body.
							await stream.WriteAsync(new ArraySegment<byte>(remoteRespBytes), false);
						},
						async remoteResp =>
						{
							await WriteHeaders(false, remoteResp, null);

							Stream respStream = remoteResp.Content.ReadAsStream();

							while (true)
							{
								// Reuses buf, since the request body has already been fully read.
								int read = await respStream.ReadAsync(buf);

								if (read == 0)
									break;

								await stream.WriteAsync(new ArraySegment<byte>(buf, 0, read), false);
							}
						},
						() => stream.Cancel(),
						() => stream.CloseAsync()
					);
				}
				catch (Exception e)
				{
					// Any failure is recorded on the row and the stream is reset, so the client
					// sees an error rather than a hang.
					if (logRow != null)
						logRow.Exception = e;

					stream.Cancel();
				}

				// The row is added whether or not the request failed.
				if (logRow != null)
					AddLogRow(logRow);

				// Builds the HTTP/2 header list with :status first, then the upstream headers in
				// lower case.
				async Task WriteHeaders(bool returnCustom, HttpResponseMessage remoteResp, MediaTypeHeaderValue contentType)
				{
					List<HeaderField> respHeaders = new List<HeaderField>()
					{
						new HeaderField() { Name = ":status", Value = remoteResp.StatusCode.ToString("d") },
					};

					// A rewritten body carries its own content-type, and the upstream length and
					// type headers are filtered out below.
					if (returnCustom)
						respHeaders.Add(new HeaderField() { Name = "content-type", Value = contentType.ToString() });

					List<KeyValuePair<string, IEnumerable<string>>> remoteHeaders = remoteResp.Headers
						.Concat(remoteResp.Content.Headers)
						.WhereIf(returnCustom, s => !skipHeaders.Contains(s.Key))
						.ToList();

					foreach (KeyValuePair<string, IEnumerable<string>> header in remoteHeaders)
					{
						string key = header.Key.ToLower();

						// Connection-specific headers are not allowed in HTTP/2, so they are
						// skipped.
						if (key == "connection" || key == "transfer-encoding")
							continue;

						foreach (string val in header.Value)
							respHeaders.Add(new HeaderField() { Name = key, Value = val });
					}

					await stream.WriteHeadersAsync(respHeaders, false);
				}
			}

			// Shared by both forwarding paths: copies client headers onto the upstream request,
			// sends it, then blocks, rewrites or passes the response through via the callbacks.
			async Task GetResponse
			(
				HttpRequestMessage remoteReq,
				IEnumerable<ValueTuple<string, string>> headers,
				LogRow logRow,
				Func<HttpResponseMessage, byte[], MediaTypeHeaderValue, Task> returnCustom,
				Func<HttpResponseMessage, Task> returnRaw,
				Action abort,
				Func<Task> finalize
			)
			{
				// The custom control header is read here and not forwarded upstream.
				string galrorenHeader = null;

				foreach (ValueTuple<string, string> header in headers)
				{
					// Pseudo-headers belong to HTTP/2 framing, not to the upstream request.
					if (header.Item1.StartsWith(':'))
						continue;

					if (header.Item1 == "galrorenplus")
						galrorenHeader = header.Item2;
					else if (header.Item1 != "content-length")
					{
						// Content headers must sit on the content object and are dropped when
						// there is no body; Content-Length is left to HttpClient.
						if (header.Item1.StartsWith("content-"))
						{
							if (remoteReq.Content != null)
								remoteReq.Content.Headers.TryAddWithoutValidation(header.Item1, header.Item2);
						}
						else
							remoteReq.Headers.TryAddWithoutValidation(header.Item1, header.Item2);
					}
				}

				using HttpResponseMessage remoteResp = await hc.SendAsync(remoteReq, HttpCompletionOption.ResponseHeadersRead);
				// ResponseHeadersRead returns once headers arrive, so a body streamed raw is never
				// fully buffered.
				MediaTypeHeaderValue contentType = remoteResp.Content.Headers.ContentType;
				string mediaType = contentType?.MediaType;
				// The value Allow turns off both blocking and rewriting for this request.
				bool allow = galrorenHeader == "Allow";

				// abort resets an HTTP/2 stream and does nothing on plain HTTP; nothing is written
				// back to the client.
				if (!allow && mediaType != null && (mediaType.StartsWith("video/") || mediaType.StartsWith("application/vnd.yt")))
				{
					abort();
					return;
				}

				// && binds tighter than ||, so the Image-Block test is its own alternative:
				// text/css with Image-Block is rewritten, and text/css without it is streamed.
				if (!allow && mediaType != null && (mediaType == "text/html" || mediaType == "image/jpeg" || mediaType == "image/png" || mediaType == "image/webp" || galrorenHeader == "Image-Block" && !mediaType.StartsWith("image/")))
				{
					byte[] remoteRespBytes = await remoteResp.Content.ReadAsByteArrayAsync();
					ImproveResponse(ref remoteRespBytes, contentType, logRow);
					await returnCustom(remoteResp, remoteRespBytes, contentType);
				}
				else
				{
					// Everything else, including responses with no content type, streams through
					// unchanged.
					await returnRaw(remoteResp);
				}

				// The blocked path returned earlier, so finalize runs only after a response was
				// sent.
				await finalize();
			}

			void AddLogRow(LogRow logRow)
			{
				// Stops the row's timer so the Total column spans the time from row creation to
				// the end of the response.
				logRow.Stopwatch.Stop();

				lock (logRows)
					logRows.Add(logRow);
			}
		}

		/// <summary>
		/// Reads the thumbprint from the 64-bit HKLM view; if the key is missing, the access
		/// throws, and Go logs that and rethrows it.
		/// </summary>
		private string GetRootCertThumbprint()
		{
			using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
			using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Galroren\GalrorenPlus"))
				return (string)key.GetValue("RootCertThumbprint");
		}

		/// <summary>
		/// Generated host certificates keyed by host name, kept for the process lifetime and
		/// guarded by locking the dictionary itself.
		/// </summary>
		Dictionary<string, X509Certificate2> hostCerts = new Dictionary<string, X509Certificate2>();
		ImageImprover imageImprover = new ImageImprover();

		/// <summary>
		/// Replaces the buffered body through ref; contentType is the same object the callers send,
		/// so changing its MediaType also changes the outgoing header.
		/// </summary>
		private void ImproveResponse(ref byte[] remoteRespBytes, MediaTypeHeaderValue contentType, LogRow logRow)
		{
			if (contentType.MediaType == "text/html")
			{
				string html = Encoding.UTF8.GetString(remoteRespBytes);
				// Only inline data URIs are touched; pages without one are returned byte-for-byte.
				if (html.Contains("data:image"))
				{
					// Matches quoted inline JPEG data URIs, including script strings with an
					// escaped slash; lazy .+? stops at the first closing quote.
					html = Regex.Replace(html, @"('|"")data:image\\?/jpeg;base64,(.+?)('|"")", gr =>
					{
						// Undoes script escaping: turns \x3d back into = padding, then removes
						// remaining backslashes before decoding.
						string b64enc = gr.Groups[2].Value.Replace("\\x3d", "=").Replace("\\", "");
						byte[] data = Convert.FromBase64String(b64enc);
						byte[] data2 = imageImprover.Improve(data, false, null);
						if (data2 == null)
							return gr.Value;

						string b64enc2 = Convert.ToBase64String(data2);
						// The replacement is single-quoted and unescaped, whatever the original
						// quoting was.
						return "'data:image/jpeg;base64," + b64enc2 + "'";
					});

					remoteRespBytes = Encoding.UTF8.GetBytes(html);
				}
			}
			else
			{
				// Images of 1024 bytes or less pass through unprocessed.
				if (remoteRespBytes.Length > 1024)
				{
					bool isPNG = contentType.MediaType == "image/png";
					byte[] data2 = imageImprover.Improve(remoteRespBytes, isPNG, logRow);

					if (data2 != null)
					{
						remoteRespBytes = data2;
						// A processed image is sent as BMP, so the content type is switched to
						// match.
						contentType.MediaType = "image/bmp";
					}
				}
			}
		}

		/// <summary>
		/// Buffered reader for HTTP/1.1 heads, so bytes read past the header block stay available
		/// for the body.
		/// </summary>
		private class ByteReader
		{
			Stream stream;
			byte[] buff = new byte[2048];
			int buffSize;
			int buffIX;
			int buffRem { get { return buffSize - buffIX; } }

			public ByteReader(Stream s)
			{
				this.stream = s;
			}

			public async Task<int> ReadByteAsync()
			{
				if (this.buffRem == 0)
				{
					// Refills only when the buffer is empty; a zero-byte read means end of stream
					// and yields -1.
					buffSize = await this.stream.ReadAsync(buff);
					buffIX = 0;

					if (buffSize == 0)
						return -1;
				}

				return buff[buffIX++];
			}

			/// <summary>
			/// Returns exactly count bytes, first from leftover buffered bytes and then from the
			/// stream, or throws EndOfStreamException.
			/// </summary>
			public async Task<byte[]> ReadExactly(int count)
			{
				MemoryStream data = new MemoryStream();
				int fromBuffer = 0;

				if (this.buffRem > 0)
				{
					// For example, with 300 bytes buffered and count 1000, 300 come from the
					// buffer and 700 are read below.
					fromBuffer = Math.Min(buffRem, count);
					data.Write(this.buff, this.buffIX, fromBuffer);
					this.buffIX += fromBuffer;
				}

				int remaining = count - fromBuffer;

				while (remaining > 0)
				{
					int read = await this.stream.ReadAsync(this.buff, 0, Math.Min(this.buff.Length, remaining));

					// Reading into buff overwrites its old contents, so the buffer is marked
					// empty.
					this.buffSize = 0;
					this.buffIX = 0;

					if (read == 0)
						throw new EndOfStreamException();

					data.Write(this.buff, 0, read);
					remaining -= read;
				}

				return data.ToArray();
			}
		}

		/// <summary>
		/// Parses the start line, the headers and an optional Content-Length body; for requests it
		/// also derives Host, Port, Path and HTTPS from an absolute URL.
		/// </summary>
		private async Task<HttpMessage> ReadHttpMessage(Stream s, bool isResponse)
		{
			ByteReader byteReader = new ByteReader(s);

			int? contentLength = null;

			string line = await ReadHeaderLine();
			HttpMessage ret = new HttpMessage();

			if (isResponse)
			{
				Match m = Regex.Match(line, @"^HTTP/([\d\.]+) (\d+) ([\w -]*)$");

				if (!m.Success)
					throw new Exception("Unexpected line: " + line);

				ret.StatusCode = int.Parse(m.Groups[2].Value);
				ret.Version = m.Groups[1].Value;
				ret.ReasonPhrase = m.Groups[3].Value;
			}
			else
			{
				// An unmatched line gives empty groups, leaving Method and Path as empty strings.
				Match m = Regex.Match(line, @"^(\w+) (.+) HTTP/([\d\.]+)$");

				ret.Method = m.Groups[1].Value;
				ret.Path = m.Groups[2].Value;
				ret.Version = m.Groups[3].Value;
			}

			while (true)
			{
				line = await ReadHeaderLine();

				if (line == null)
					throw new Exception("EOS reached while reading headers");

				if (line == "")
					break;

				// Names are lower-cased so later checks can use fixed lower-case strings; the
				// value is trimmed.
				Match m = Regex.Match(line, @"^([\w-]+?):\s*(.*?)\s*$");

				if (!m.Success)
					throw new Exception("Unexpected line: " + line);

				string key = m.Groups[1].Value.ToLower();
				string val = m.Groups[2].Value;

				ret.Headers.Add((key, val));

				switch (key)
				{
					case "content-length":
						// int.Parse throws on a malformed length, which the caller's catch logs.
						contentLength = int.Parse(val);
						break;

					case "host":
						ret.Host = val;
						break;

					case "content-type":
						ret.ContentType = new ContentType(val);
						break;

					case "upgrade":
						ret.Upgrade = val;
						break;
				}
			}

			if (!isResponse)
			{
				if (ret.Path.StartsWith("https://"))
					ret.HTTPS = true;

				if (ret.HTTPS || ret.Path.StartsWith("http://"))
				{
					ret.Path = ret.Path.Substring(ret.HTTPS ? 8 : 7);

					if (ret.Host == null)
						ret.Host = ret.Path.Substring(0, ret.Path.IndexOf('/'));

					ret.Path = ret.Path.Substring(ret.Host.Length);
				}

				int i = ret.Host.IndexOf(':');

				if (i > -1)
				{
					ret.Port = int.Parse(ret.Host.Substring(i + 1));
					ret.Host = ret.Host.Substring(0, i);
				}
			}

			// Reads one CRLF-terminated line as single-byte characters; end of stream throws
			// IOException, which callers treat as a dropped connection.
			async Task<string> ReadHeaderLine()
			{
				StringBuilder sb = new StringBuilder();

				while (true)
				{
					int chr = await byteReader.ReadByteAsync();

					if (chr == -1)
						throw new IOException();

					if (chr == 10)
						throw new Exception("Unexpected LF before CR");

					if (chr == 13)
					{
						if (await byteReader.ReadByteAsync() != 10)
							throw new Exception("Expected LF after CR");

						break;
					}

					sb.Append((char)chr);
				}

				return sb.ToString();
			}

			// Null and zero lengths both skip the body, since a comparison with a null int? is
			// false.
			if (contentLength > 0)
				ret.Body = await byteReader.ReadExactly(contentLength.Value);

			return ret;
		}

		private class HttpMessage
		{
			public string Method;
			public string Path;
			public string Version;
			public string ReasonPhrase;
			public int? StatusCode;
			public List<ValueTuple<string, string>> Headers = new List<ValueTuple<string, string>>();
			public byte[] Body;
			public string Host;
			public int? Port;
			public string Upgrade;
			public ContentType ContentType;
			public bool HTTPS;
		}

		/// <summary>
		/// One CSV row per HTTP/2 request; the time and stopwatch start when the row is created.
		/// </summary>
		public class LogRow
		{
			public DateTime Time = DateTime.Now;
			public string Host;
			public string Path;
			public Stopwatch Stopwatch = Stopwatch.StartNew();
			public Exception Exception;
			public long ElapsedMS { get { return Stopwatch.ElapsedMilliseconds; } }
			/// <summary>
			/// Null columns are written as empty cells.
			/// </summary>
			public long? Read;
			public long? People;
			public long? Mask;
			public long? Save;

			/// <summary>
			/// Column order must match ToArray.
			/// </summary>
			public static string[] Headers = new string[] { "Time", "Host", "Path", "Total", "Exception", "Read", "People", "Mask", "Save" };

			public string[] ToArray()
			{
				return new[]
				{
					this.Time.ToString("HH:mm:ss.fff"),
					this.Host,
					this.Path,
					this.ElapsedMS.ToString(),
					this.Exception?.ToString(),
					this.Read?.ToString(),
					this.People?.ToString(),
					this.Mask?.ToString(),
					this.Save?.ToString(),
				}.Select(s => s ?? "").ToArray();
			}
		}
	}
}
