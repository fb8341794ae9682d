using System;
using System.IO;
using ControllerPro.Example;
using Xunit;

// The plug-in patches the process and keeps static state: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ControllerPro.Tests
{
    /// <summary>Starts the plug-in as the example does and plays script lines against it.</summary>
    public static class Play
    {
        /// <summary>Everything the plug-in and the engine logged since the last start.</summary>
        public static StringWriter Log = new StringWriter();

        /// <summary>A fresh folder, the plug-in through the loader, a new world, then the lines.</summary>
        public static Script Start(params string[] lines) => StartIn(null, lines);

        public static Script StartIn(string dir, params string[] lines)
        {
            Log = new StringWriter();
            Console.SetOut(Log);
            Console.SetError(Log);   // the engine writes a frame's exception there
            Script s = Script.Start(dir);
            s.Out = Log;
            foreach (string l in lines) s.Run(l);
            return s;
        }

        /// <summary>What a `show` command prints.</summary>
        public static string Show(this Script s, string what)
        {
            var w = new StringWriter();
            TextWriter was = s.Out;
            s.Out = w;
            s.Run("show " + what);
            s.Out = was;
            return w.ToString();
        }

        public static void Do(this Script s, params string[] lines)
        {
            foreach (string l in lines) s.Run(l);
        }
    }
}
