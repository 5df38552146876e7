using System;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility;

namespace ServiceDescriptorExample
{
    /// <summary>
    /// Rewrites a service descriptor file with its placeholder paths replaced, and prints its information.
    /// Usage: ServiceDescriptorExample &lt;file&gt; [PostgreSQL data path]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs the example.
        /// </summary>
        /// <param name="args"> The descriptor file, and optionally the PostgreSQL data path. </param>
        /// <returns> A task that completes when the file is written. </returns>
        public static async Task Main(string[] args)
        {
            var manager = new ServiceDescriptorFileManager();
            await manager.ReadServiceDescriptorFileAsync(args[0]).ConfigureAwait(false);
            manager.ReplacePlaceholderPaths();
            if (args.Length > 1)
            {
                manager.SetPostgresArguments(args[1]);
            }
            await manager.WriteServiceDescriptorFileAsync(args[0]).ConfigureAwait(false);

            foreach (var item in manager.GetServiceDescriptorInfo())
            {
                Console.WriteLine("{0} = {1}", item.Key, item.Value);
            }
        }
    }
}
