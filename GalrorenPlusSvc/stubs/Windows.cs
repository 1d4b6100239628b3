// Stand-ins for the Windows pieces that .NET lacks on Linux, compiled in only when not building on
// Windows: the registry, the certificate stores and the event log. The registry and the stores keep
// what they hold in files under the folder that the environment variable GALRORENPLUS_STUBS names
// (~/.galrorenplus when unset), which stubs/setup/setup.cs fills.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.Win32
{
	/// <summary>
	/// A key is a folder under registry/&lt;hive&gt;, and a value a text file in it.
	/// </summary>
	class RegistryKey : IDisposable
	{
		public static string StandInFolder => Environment.GetEnvironmentVariable("GALRORENPLUS_STUBS") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".galrorenplus");

		string folder;

		public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
		{
			return new RegistryKey { folder = Path.Combine(StandInFolder, "registry", hKey.ToString()) };
		}

		public RegistryKey OpenSubKey(string name)
		{
			string subKey = Path.Combine(folder, name.Replace('\\', '/'));
			return Directory.Exists(subKey) ? new RegistryKey { folder = subKey } : null;
		}

		public object GetValue(string name)
		{
			string value = Path.Combine(folder, name);
			return File.Exists(value) ? File.ReadAllText(value) : null;
		}

		public void Dispose() { }
	}
}

namespace System.Security.Cryptography.X509Certificates
{
	/// <summary>
	/// The certificates of a store, with their private keys, are the .pfx files in store/&lt;location&gt;/&lt;name&gt;.
	/// </summary>
	class X509Store : IDisposable
	{
		public X509Certificate2Collection Certificates { get; } = new X509Certificate2Collection();

		public X509Store(StoreName storeName, StoreLocation storeLocation, OpenFlags flags)
		{
			string folder = Path.Combine(Microsoft.Win32.RegistryKey.StandInFolder, "store", storeLocation.ToString(), storeName.ToString());

			if (Directory.Exists(folder))
				foreach (string file in Directory.GetFiles(folder, "*.pfx"))
					Certificates.Add(new X509Certificate2(file));
		}

		public void Dispose() { }
	}
}

namespace System.Diagnostics
{
	/// <summary>
	/// Entries go to standard error.
	/// </summary>
	static class EventLog
	{
		public static void WriteEntry(string source, string message)
		{
			Console.Error.WriteLine($"EventLog {source}: {message}");
		}
	}
}
