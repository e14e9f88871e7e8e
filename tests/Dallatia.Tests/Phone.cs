using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dallatia.Tests
{
    /// <summary>
    /// The phone the tests run the app on: a fresh personal folder (HOME) for each test.
    /// </summary>
    public static class Phone
    {
        public static string Home { get; private set; }

        public static void NewHome()
        {
            Home = Directory.CreateTempSubdirectory("dallatia").FullName;
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Home);
        }
    }
}
