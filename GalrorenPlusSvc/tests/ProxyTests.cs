using SkiaSharp;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// One class, so that its tests run one at a time: the proxy's port is fixed.
public class ProxyTests : IClassFixture<Service>
{
	readonly Service service;

	public ProxyTests(Service service)
	{
		this.service = service;
	}

	static HttpClient Proxied(Version version)
	{
		SocketsHttpHandler handler = new SocketsHttpHandler { Proxy = new WebProxy("http://127.0.0.1:13444") };
		// HttpClient speaks no HTTP/2 inside a proxy's tunnel: it is opened here, as a browser opens it.
		if (version == HttpVersion.Version20)
		{
			handler.UseProxy = false;
			handler.ConnectCallback = (context, token) => Tunnel(context.DnsEndPoint);
		}

		return new HttpClient(handler) { DefaultRequestVersion = version, DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact };
	}

	static async ValueTask<Stream> Tunnel(DnsEndPoint to)
	{
		Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
		await socket.ConnectAsync(IPAddress.Loopback, 13444);
		NetworkStream stream = new NetworkStream(socket, true);
		await stream.WriteAsync(Encoding.ASCII.GetBytes($"CONNECT {to.Host}:{to.Port} HTTP/1.1\r\nHost: {to.Host}:{to.Port}\r\n\r\n"));
		await stream.ReadExactlyAsync(new byte["HTTP/1.1 200 OK\r\n\r\n".Length]);
		return stream;
	}

	static async Task<HttpResponseMessage> Get(HttpClient client, string url, string galrorenplus = null)
	{
		HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url) { Version = client.DefaultRequestVersion, VersionPolicy = client.DefaultVersionPolicy };
		if (galrorenplus != null)
			request.Headers.Add("galrorenplus", galrorenplus);
		return await client.SendAsync(request);
	}

	static async Task AssertMasked(HttpResponseMessage response)
	{
		Assert.Equal("image/bmp", response.Content.Headers.ContentType.MediaType);
		using SKBitmap picture = SKBitmap.Decode(await response.Content.ReadAsByteArrayAsync());
		Assert.Equal(SKColors.Black, picture.GetPixel(32, 32));
		Assert.NotEqual(SKColors.Black, picture.GetPixel(2, 2));
	}

	static async Task AssertForwarded(HttpClient client, string url)
	{
		HttpRequestMessage get = new HttpRequestMessage(HttpMethod.Get, url + "/echo?x=1") { Version = client.DefaultRequestVersion };
		get.Headers.Add("X-Test", "a");
		HttpResponseMessage response = await client.SendAsync(get);
		Assert.Equal(client.DefaultRequestVersion, response.Version);
		Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
		Assert.Equal(new Uri(url).Port.ToString(), response.Headers.GetValues("X-Origin").Single());
		Assert.Equal("GET /echo?x=1 a ", await response.Content.ReadAsStringAsync());

		response = await client.PostAsync(url + "/form?y=2", new StringContent("a body"));
		Assert.Equal("POST /form?y=2  a body", await response.Content.ReadAsStringAsync());
	}

	[Fact]
	public async Task LocalEndpointAnswersVersionAndOptionsAndLogsUnknownPaths()
	{
		using HttpClient direct = new HttpClient();

		HttpResponseMessage version = await direct.GetAsync("http://127.0.0.1:13444/version");
		Assert.Equal(AssemblyName.GetAssemblyName(Service.Dll).Version.ToString(), await version.Content.ReadAsStringAsync());
		Assert.Equal("*", version.Headers.GetValues("Access-Control-Allow-Origin").Single());

		HttpResponseMessage options = await direct.SendAsync(new HttpRequestMessage(HttpMethod.Options, "http://127.0.0.1:13444/"));
		Assert.Equal(HttpStatusCode.NoContent, options.StatusCode);
		Assert.Equal("OPTIONS,GET,POST,CONNECT", string.Join(",", options.Content.Headers.Allow));
		Assert.Equal("*", options.Headers.GetValues("Access-Control-Allow-Methods").Single());

		await Assert.ThrowsAsync<HttpRequestException>(() => direct.GetAsync("http://127.0.0.1:13444/unknown"));
		Assert.NotEmpty(await service.Logged("errors.log", "NotSupportedException: /unknown"));
	}

	[Fact]
	public async Task PlainHttpIsForwarded()
	{
		using HttpClient client = Proxied(HttpVersion.Version11);
		await AssertForwarded(client, "http://localhost");
		await AssertForwarded(client, "http://localhost:8080");
	}

	[Fact]
	public async Task PlainHttpPicturesWithPeopleAreMaskedAndVideosDropped()
	{
		using HttpClient client = Proxied(HttpVersion.Version11);

		await AssertMasked(await Get(client, "http://localhost/people.png"));
		await AssertMasked(await Get(client, "http://localhost/people.jpg"));

		HttpResponseMessage nobody = await Get(client, "http://localhost/nobody.png");
		Assert.Equal("image/png", nobody.Content.Headers.ContentType.MediaType);
		Assert.Equal(Service.Files["/nobody.png"].Bytes, await nobody.Content.ReadAsByteArrayAsync());

		string page = await (await Get(client, "http://localhost/page.html")).Content.ReadAsStringAsync();
		Assert.StartsWith("<img src='data:image/jpeg;base64,Qk", page);

		await Assert.ThrowsAsync<HttpRequestException>(() => Get(client, "http://localhost/video.mp4"));
		HttpResponseMessage allowed = await Get(client, "http://localhost/video.mp4", "Allow");
		Assert.Equal(2000, (await allowed.Content.ReadAsByteArrayAsync()).Length);
	}

	[Fact]
	public async Task HttpsThroughConnectIsForwardedOverHttp2()
	{
		using HttpClient client = Proxied(HttpVersion.Version20);
		await AssertForwarded(client, "https://localhost");
	}

	[Fact]
	public async Task Http2PicturesWithPeopleAreMaskedAndVideosReset()
	{
		using HttpClient client = Proxied(HttpVersion.Version20);

		await AssertMasked(await Get(client, "https://localhost/people.png"));

		await Assert.ThrowsAsync<HttpRequestException>(() => Get(client, "https://localhost/video.mp4"));
		Assert.Equal(2000, (await (await Get(client, "https://localhost/video.mp4", "Allow")).Content.ReadAsByteArrayAsync()).Length);

		Assert.Equal("application/octet-stream", (await Get(client, "https://localhost/people.bin")).Content.Headers.ContentType.MediaType);
		await AssertMasked(await Get(client, "https://localhost/people.bin", "Image-Block"));
	}

	[Fact]
	public async Task Http2RequestsAreLoggedPerClient()
	{
		using (HttpClient client = Proxied(HttpVersion.Version20))
		{
			await Get(client, "https://localhost/people.png");
			await Get(client, "https://localhost/echo?log=1");
		}

		string[] rows = await service.Logged("*.csv", "/echo?log=1");
		Assert.Equal("Time,Host,Path,Total,Exception,Read,People,Mask,Save", rows[0]);
		string[] picture = rows.Single(row => row.Contains("/people.png")).Split(',');
		Assert.Equal("localhost", picture[1]);
		Assert.Equal("", picture[4]);
		Assert.All(picture.Skip(5), ms => long.Parse(ms));
		Assert.All(rows.Single(row => row.Contains("/echo?log=1")).Split(',').Skip(5), ms => Assert.Equal("", ms));
	}

	[Fact]
	public async Task WebSocketsAfterConnectAreRelayedAndOtherHttp11Refused()
	{
		using (ClientWebSocket socket = new ClientWebSocket())
		{
			socket.Options.Proxy = new WebProxy("http://127.0.0.1:13444");
			await socket.ConnectAsync(new Uri("wss://localhost/ws"), default);
			await socket.SendAsync(Encoding.UTF8.GetBytes("ping"), WebSocketMessageType.Text, true, default);
			byte[] buffer = new byte[100];
			WebSocketReceiveResult received = await socket.ReceiveAsync(buffer, default);
			Assert.Equal("ping", Encoding.UTF8.GetString(buffer, 0, received.Count));
		}

		using SslStream tls = new SslStream(await Tunnel(new DnsEndPoint("localhost", 443)));
		await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = "localhost", ApplicationProtocols = new() { SslApplicationProtocol.Http11 } });
		await tls.WriteAsync(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: localhost\r\n\r\n"));
		Assert.Equal(0, await tls.ReadAsync(new byte[100]));
		Assert.NotEmpty(await service.Logged("errors.log", "HTTP/1.1 only expected for websockets."));
	}

	[Fact]
	public async Task WithoutTheRootTheServiceLogsTheErrorAndStops()
	{
		string logFolder = Directory.CreateTempSubdirectory().FullName;
		using Process failing = Service.Start(Directory.CreateTempSubdirectory().FullName, "--LogFolder", logFolder);
		Task<string> eventLog = failing.StandardError.ReadToEndAsync();
		failing.BeginOutputReadLine();

		Assert.True(failing.WaitForExit(30000));
		string errors = File.ReadAllText(Directory.GetFiles(logFolder, "errors.log", SearchOption.AllDirectories).Single());
		Assert.Contains("EventLog Application: " + errors.Split('\n')[0], await eventLog);
	}
}
