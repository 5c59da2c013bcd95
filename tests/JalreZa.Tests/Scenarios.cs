using System;
using System.Collections.Generic;

namespace JalreZa.Tests
{
    /// <summary>
    /// Jobs that depend on settings a process reads once run here, each in a process of its own,
    /// started by TestHost.RunScenario.
    /// </summary>
    public static class Scenarios
    {
        private static readonly Dictionary<string, Func<string[], string>> _scenarios = new Dictionary<string, Func<string[], string>>();

        public static int Main(string[] args)
        {
            Console.WriteLine(_scenarios[args[0]](args[1..]));
            return 0;
        }
    }
}
