namespace Garvotia.MelraVia.BuildControl.Solution
{
    /// <summary>
    /// One solution configuration, such as Debug|Any CPU.
    /// </summary>
    public class ConfigurationPlatform
    {
        public ConfigurationPlatform(string configuration, string platform)
        {
            Configuration = configuration;
            Platform = platform;
        }

        public string Configuration { get; }

        public string Platform { get; }

        /// <summary>The form the solution file uses, Configuration|Platform.</summary>
        public override string ToString() => Configuration + "|" + Platform;
    }
}
