// Stand-in for the Http2 library, which no registry here serves: only what Proxy calls. The HTTP/2
// protocol itself is done by Kestrel, from the ASP.NET Core shared framework, over the streams that a
// Connection is given; this file only maps each request that Kestrel reads to an IStream for the
// connection's stream listener.
using Http2.Hpack;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipelines;
using System.Net;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Http2.Hpack
{
	struct HeaderField
	{
		public string Name;
		public string Value;
	}
}

namespace Http2
{
	struct StreamReadResult
	{
		public int BytesRead;
		public bool EndOfStream;
	}

	interface IStream
	{
		Task<IEnumerable<HeaderField>> ReadHeadersAsync();
		Task<StreamReadResult> ReadAsync(ArraySegment<byte> buffer);
		Task WriteHeadersAsync(IEnumerable<HeaderField> headers, bool endOfStream);
		Task WriteAsync(ArraySegment<byte> buffer, bool endOfStream);
		Task CloseAsync();
		void Cancel();
	}

	static class IoStreamExtensions
	{
		public class CreateStreamsResult
		{
			public Stream ReadableStream;
			public Stream WriteableStream;
		}

		public static CreateStreamsResult CreateStreams(this Stream stream)
		{
			return new CreateStreamsResult { ReadableStream = stream, WriteableStream = stream };
		}
	}

	class ConnectionConfiguration
	{
		public Func<IStream, bool> StreamListener;
	}

	/// <summary>
	/// Only the server side is served.
	/// </summary>
	class ConnectionConfigurationBuilder
	{
		ConnectionConfiguration config = new ConnectionConfiguration();

		public ConnectionConfigurationBuilder(bool isServer) { }

		public ConnectionConfigurationBuilder UseStreamListener(Func<IStream, bool> streamListener)
		{
			config.StreamListener = streamListener;
			return this;
		}

		public ConnectionConfiguration Build() => config;
	}

	class Connection
	{
		static Channel<ConnectionContext> accepted = Channel.CreateUnbounded<ConnectionContext>();
		static ConcurrentDictionary<string, Connection> open = new ConcurrentDictionary<string, Connection>();
		static Lazy<Task> server = new Lazy<Task>(Server.Start);
		static int lastID;

		ConnectionConfiguration config;
		Context context;

		public Connection(ConnectionConfiguration config, Stream readableStream, Stream writeableStream)
		{
			this.config = config;
			context = new Context("h2-" + Interlocked.Increment(ref lastID), new DuplexPipe(PipeReader.Create(readableStream), PipeWriter.Create(writeableStream)));
			open[context.ConnectionId] = this;
			_ = server.Value;
			accepted.Writer.TryWrite(context);
		}

		/// <summary>
		/// Completes when Kestrel is done with the connection.
		/// </summary>
		public Task Done => context.Disposed.Task;

		public void CloseNow() => context.Abort();

		record DuplexPipe(PipeReader Input, PipeWriter Output) : IDuplexPipe;

		class Context : DefaultConnectionContext
		{
			public TaskCompletionSource Disposed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

			public Context(string id, IDuplexPipe transport) : base(id)
			{
				Transport = transport;
			}

			public override ValueTask DisposeAsync()
			{
				open.TryRemove(ConnectionId, out _);
				Disposed.TrySetResult();
				return base.DisposeAsync();
			}
		}

		/// <summary>
		/// One Kestrel for the process, started with the first connection. It binds no socket: its
		/// connections are the ones handed to Connection.
		/// </summary>
		class Server : IConnectionListenerFactory, IConnectionListener, IHttpApplication<HttpContext>
		{
			public EndPoint EndPoint { get; private set; }

			public static Task Start()
			{
				KestrelServerOptions options = new KestrelServerOptions { AddServerHeader = false, AllowAlternateSchemes = true };
				options.ApplicationServices = new ServiceCollection().BuildServiceProvider();
				options.Listen(new IPEndPoint(IPAddress.Loopback, 1), listen => listen.Protocols = HttpProtocols.Http2);

				Server server = new Server();
				return new KestrelServer(Options.Create(options), server, NullLoggerFactory.Instance).StartAsync(server, CancellationToken.None);
			}

			public ValueTask<IConnectionListener> BindAsync(EndPoint endpoint, CancellationToken cancellationToken)
			{
				EndPoint = endpoint;
				return new ValueTask<IConnectionListener>(this);
			}

			public async ValueTask<ConnectionContext> AcceptAsync(CancellationToken cancellationToken)
			{
				try
				{
					return await accepted.Reader.ReadAsync(cancellationToken);
				}
				catch (OperationCanceledException)
				{
					return null;
				}
			}

			public ValueTask UnbindAsync(CancellationToken cancellationToken) => default;

			public ValueTask DisposeAsync() => default;

			public HttpContext CreateContext(IFeatureCollection contextFeatures) => new DefaultHttpContext(contextFeatures);

			public async Task ProcessRequestAsync(HttpContext context)
			{
				KestrelStream stream = new KestrelStream(context);

				// The response ends when this returns, so it waits for the listener's close or cancel.
				if (open.TryGetValue(context.Connection.Id, out Connection connection) && connection.config.StreamListener(stream))
					await stream.Finished.Task;
			}

			public void DisposeContext(HttpContext context, Exception exception) { }
		}

		class KestrelStream : IStream
		{
			HttpContext context;
			public TaskCompletionSource Finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

			public KestrelStream(HttpContext context)
			{
				this.context = context;
			}

			public Task<IEnumerable<HeaderField>> ReadHeadersAsync()
			{
				HttpRequest request = context.Request;
				List<HeaderField> headers = new List<HeaderField>
				{
					new HeaderField { Name = ":method", Value = request.Method },
					new HeaderField { Name = ":scheme", Value = request.Scheme },
					new HeaderField { Name = ":authority", Value = request.Host.Value },
					new HeaderField { Name = ":path", Value = context.Features.Get<IHttpRequestFeature>().RawTarget },
				};

				// Kestrel hands the names title-cased; on the wire HTTP/2 has them lowercase.
				foreach (KeyValuePair<string, StringValues> header in request.Headers)
					foreach (string value in header.Value)
						headers.Add(new HeaderField { Name = header.Key.ToLowerInvariant(), Value = value });

				return Task.FromResult<IEnumerable<HeaderField>>(headers);
			}

			public async Task<StreamReadResult> ReadAsync(ArraySegment<byte> buffer)
			{
				int read = await context.Request.Body.ReadAsync(buffer);
				return new StreamReadResult { BytesRead = read, EndOfStream = read == 0 };
			}

			public async Task WriteHeadersAsync(IEnumerable<HeaderField> headers, bool endOfStream)
			{
				foreach (HeaderField header in headers)
				{
					if (header.Name == ":status")
						context.Response.StatusCode = int.Parse(header.Value);
					else
						context.Response.Headers.Append(header.Name, header.Value);
				}

				await context.Response.StartAsync();

				if (endOfStream)
					await context.Response.CompleteAsync();
			}

			public async Task WriteAsync(ArraySegment<byte> buffer, bool endOfStream)
			{
				await context.Response.Body.WriteAsync(buffer);

				if (endOfStream)
					await context.Response.CompleteAsync();
			}

			public async Task CloseAsync()
			{
				await context.Response.CompleteAsync();
				Finished.TrySetResult();
			}

			public void Cancel()
			{
				context.Abort();
				Finished.TrySetResult();
			}
		}
	}
}
