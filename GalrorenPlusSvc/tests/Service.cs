using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// What a user does: runs the setup, then starts the service with a log folder. The origins that the
/// proxy forwards to are this machine's localhost:80, localhost:8080 and localhost:443, with a
/// certificate signed by the setup's root.
/// </summary>
public sealed class Service : IAsyncLifetime
{
	public static readonly string Dll = Path.Combine(AppContext.BaseDirectory, "GalrorenPlusSvc.dll");
	public readonly string LogFolder = Directory.CreateTempSubdirectory().FullName;
	Process service;
	WebApplication origin;

	public static readonly Dictionary<string, (string Type, byte[] Bytes)> Files = new Dictionary<string, (string, byte[])>
	{
		["/people.png"] = ("image/png", Picture(SKEncodedImageFormat.Png, true)),
		["/people.jpg"] = ("image/jpeg", Picture(SKEncodedImageFormat.Jpeg, true)),
		["/nobody.png"] = ("image/png", Picture(SKEncodedImageFormat.Png, false)),
		["/people.bin"] = ("application/octet-stream", Picture(SKEncodedImageFormat.Png, true)),
		["/page.html"] = ("text/html", System.Text.Encoding.UTF8.GetBytes($"<img src=\"data:image/jpeg;base64,{Convert.ToBase64String(Picture(SKEncodedImageFormat.Jpeg, true))}\">")),
		["/video.mp4"] = ("video/mp4", new byte[2000]),
	};

	/// <summary>
	/// 64x64 pixels of blue-green noise; with a person, a skin-toned square from 16 to 48.
	/// </summary>
	static byte[] Picture(SKEncodedImageFormat format, bool person)
	{
		using SKBitmap bitmap = new SKBitmap(64, 64);
		Random random = new Random(1);
		for (int y = 0; y < 64; y++)
			for (int x = 0; x < 64; x++)
				bitmap.SetPixel(x, y, person && x >= 16 && x < 48 && y >= 16 && y < 48 ? new SKColor(224, 172, 105) : new SKColor((byte)random.Next(60), (byte)random.Next(256), 200));
		return bitmap.Encode(format, 100).ToArray();
	}

	public static Process Start(string standIns, params string[] args)
	{
		ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
		start.ArgumentList.Add(Dll);
		foreach (string arg in args)
			start.ArgumentList.Add(arg);
		if (standIns != null)
			start.Environment["GALRORENPLUS_STUBS"] = standIns;
		return Process.Start(start);
	}

	public async Task InitializeAsync()
	{
		using (Process setup = Process.Start("dotnet", $"run \"{Path.Combine(SourceFolder(), "../stubs/setup/setup.cs")}\""))
		{
			await setup.WaitForExitAsync();
			Assert.Equal(0, setup.ExitCode);
		}

		WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
		X509Certificate2 cert = OriginCertificate();
		builder.WebHost.ConfigureKestrel(kestrel =>
		{
			kestrel.ListenLocalhost(80);
			kestrel.ListenLocalhost(8080);
			kestrel.ListenLocalhost(443, listen => listen.UseHttps(cert));
		});
		origin = builder.Build();
		origin.UseWebSockets();
		origin.Run(Answer);
		await origin.StartAsync();

		service = Start(null, "--LogFolder", LogFolder);
		service.BeginOutputReadLine();
		service.BeginErrorReadLine();

		using HttpClient direct = new HttpClient();
		for (int i = 0; ; i++)
			try
			{
				await direct.GetAsync("http://127.0.0.1:13444/version");
				break;
			}
			catch (HttpRequestException) when (i < 100)
			{
				await Task.Delay(300);
			}
	}

	public async Task DisposeAsync()
	{
		service.Kill();
		await origin.StopAsync();
	}

	static string SourceFolder([CallerFilePath] string path = "") => Path.GetDirectoryName(path);

	static X509Certificate2 OriginCertificate()
	{
		string store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".galrorenplus", "store", "LocalMachine", "Root");
		using X509Certificate2 root = new X509Certificate2(Directory.GetFiles(store, "*.pfx").Single());
		ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
		CertificateRequest request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
		SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
		names.AddDnsName("localhost");
		request.CertificateExtensions.Add(names.Build());
		return request.Create(root, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1), new byte[] { 1, 2, 3, 4 }).CopyWithPrivateKey(key);
	}

	/// <summary>
	/// The origin: a file by its path, a WebSocket echo, or else the request echoed with status 202 and
	/// its port in X-Origin.
	/// </summary>
	static async Task Answer(HttpContext context)
	{
		HttpRequest request = context.Request;

		if (context.WebSockets.IsWebSocketRequest)
		{
			using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
			byte[] buffer = new byte[100];
			WebSocketReceiveResult received = await socket.ReceiveAsync(buffer, default);
			await socket.SendAsync(new ArraySegment<byte>(buffer, 0, received.Count), WebSocketMessageType.Text, true, default);
			await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);
		}
		else if (Files.TryGetValue(request.Path, out (string Type, byte[] Bytes) file))
		{
			context.Response.ContentType = file.Type;
			await context.Response.Body.WriteAsync(file.Bytes);
		}
		else
		{
			context.Response.StatusCode = 202;
			context.Response.Headers["X-Origin"] = context.Connection.LocalPort.ToString();
			string body = await new StreamReader(request.Body).ReadToEndAsync();
			await context.Response.WriteAsync($"{request.Method} {request.Path}{request.QueryString} {request.Headers["X-Test"]} {body}");
		}
	}

	/// <summary>
	/// The lines of the first log file of that name that holds the text, waiting for it: Proxy closes a
	/// connection before it logs its error or writes its client's CSV. None when it never comes.
	/// </summary>
	public async Task<string[]> Logged(string file, string awaited)
	{
		for (int i = 0; ; i++, await Task.Delay(100))
		{
			string[] lines = Directory.GetFiles(LogFolder, file, SearchOption.AllDirectories).Select(File.ReadAllLines).FirstOrDefault(all => all.Any(line => line.Contains(awaited)));
			if (lines != null || i == 100)
				return lines ?? Array.Empty<string>();
		}
	}
}
