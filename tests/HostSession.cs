using System.Text;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A host started with the named mods; Run sends console lines and returns what they printed.</summary>
    public sealed class HostSession : IDisposable
    {
        readonly StringWriter output = new();
        public readonly GameHost Host;

        public HostSession(params string[] mods)
        {
            Host = new GameHost(output).Start(mods);
            Startup = Take();
        }

        /// <summary>A host whose config and save folder is the given one (e.g. with a config file written first).</summary>
        public HostSession(DirectoryInfo data, params string[] mods) : this(mods, data.FullName) { }

        public string Startup { get; }

        public string Run(params string[] lines)
        {
            foreach (var line in lines) Host.Execute(line);
            return Take();
        }

        string Take()
        {
            var text = output.ToString();
            output.GetStringBuilder().Clear();
            return text;
        }

        public void Dispose() => Host.Stop();

        /// <summary>A host whose config and save folder is the given one.</summary>
        public HostSession(string[] mods, string dataPath)
        {
            Host = new GameHost(output, dataPath).Start(mods);
            Startup = Take();
        }
    }
}
