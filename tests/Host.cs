using System;
using System.IO;
using System.Linq;
using System.Threading;
using PribeVia.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PribeVia.Tests
{
    /// <summary>Drives the host example as a user types into it, with settings in a folder of the tests' own.</summary>
    public static class Host
    {
        public static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        static Host()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
            Environment.SetEnvironmentVariable("PRIBEVIA_SUPABASE_URL", null);
            Environment.SetEnvironmentVariable("PRIBEVIA_SUPABASE_KEY", "test-key");
            Program.Start();
        }

        /// <summary>Runs a host command; the typed lines are the open dialog's navigations.</summary>
        public static StringWriter Run(string command, params string[] typed)
        {
            Console.SetIn(new StringReader(string.Join("\n", typed)));
            return Capture(() => Program.Execute(command));
        }

        /// <summary>Loads the plug-in again, as Grasshopper does at a start, with its back end at url.</summary>
        public static StringWriter Load(string url)
        {
            Environment.SetEnvironmentVariable("PRIBEVIA_SUPABASE_URL", url);
            return Capture(() => new PribeViaPriority().PriorityLoad());
        }

        /// <summary>What the sync has printed once it shows one of the texts.</summary>
        public static string WaitFor(StringWriter output, params string[] texts)
        {
            for (int i = 0; i < 200 && !texts.Any(output.ToString().Contains); i++) Thread.Sleep(100);
            Thread.Sleep(100);
            return output.ToString();
        }

        private static StringWriter Capture(Action action)
        {
            // The sync's continuations run on the thread pool, as in the host, not in xunit's context.
            SynchronizationContext.SetSynchronizationContext(null);
            var output = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(output));
            action();
            return output;
        }
    }
}
