/*
 * Lowercase string constants naming JAM session artifact kinds; being const, each value is copied
 * into any code that references it.
 */
namespace FiddlerBackend.Contracts
{
    public static class JAMSessionArtifactType
    {
        public const string Request = "request";
        public const string Click = "click";
        public const string Key = "key";
        public const string Input = "input";
        public const string Scroll = "scroll";
        /// <summary>
        /// Sole value containing an underscore.
        /// </summary>
        public const string ConsoleLog = "console_log";
        public const string Navigation = "navigation";
        public const string Tab = "tab";
    }
}
