using Common;
using GalrorenPlusSvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.Threading;
using System.Threading.Tasks;

// Run by the service manager, UseWindowsService reports to it; elsewhere it does nothing, and the
// service runs as a console program that stops on Ctrl+C.
IHost host = Host.CreateDefaultBuilder(args)
	.UseContentRoot(AppContext.BaseDirectory)
	.UseWindowsService()
	.ConfigureServices(services => services.AddHostedService<ProxyService>())
	.Build();

// appsettings.json, then the environment and the command line over it.
string logFolder = host.Services.GetRequiredService<IConfiguration>()["LogFolder"];
Config.Instance.LogFolder = string.IsNullOrEmpty(logFolder) ? null : logFolder;

host.Run();

class ProxyService : BackgroundService
{
	protected override Task ExecuteAsync(CancellationToken stoppingToken) => new Proxy().Go(stoppingToken);
}
