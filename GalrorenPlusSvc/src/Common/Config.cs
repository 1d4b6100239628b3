using System.Reflection;

namespace Common
{
	class Config
	{
		public static Config Instance { get; } = new Config();

		/// <summary>
		/// The folder that gets a folder of logs per run; null keeps no logs.
		/// </summary>
		public string LogFolder { get; set; }

		public string Version { get; } = Assembly.GetExecutingAssembly().GetName().Version.ToString();
	}
}
