using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using ControllerPro.Example;
using UnityEngine;
using UnityEngine.UI;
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

        static readonly FieldInfo ProChecked = typeof(Plugin).Assembly.GetType("ControllerPro.Pro")
            .GetField("checkedAtStart", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>A fresh folder, the plug-in through the loader, a new world, then the lines.</summary>
        public static Script Start(params string[] lines) => StartIn(null, lines);

        public static Script StartIn(string dir, params string[] lines)
        {
            Log = new StringWriter();
            Console.SetOut(Log);
            Console.SetError(Log);   // the engine writes a frame's exception there
            // A fresh game runs on its Default layout and the plug-in has not looked at it yet.
            ZInput.Initialize();
            ZInput.instance.ChangeInputLayout(InputLayout.Default);
            ProChecked.SetValue(null, false);
            Script s = Script.Start(dir);
            s.Out = Log;
            foreach (string l in lines) s.Run(l);
            return s;
        }

        /// <summary>What a `show` command prints, with \n line ends.</summary>
        public static string Show(this Script s, string what)
        {
            var w = new StringWriter();
            TextWriter was = s.Out;
            s.Out = w;
            s.Run("show " + what);
            s.Out = was;
            return w.ToString().Replace("\r", "");
        }

        public static void Do(this Script s, params string[] lines)
        {
            foreach (string l in lines) s.Run(l);
        }

        /// <summary>One line of `show player`, after its label.</summary>
        public static string Player(Script s, string label) =>
            Regex.Match(s.Show("player"), "(?m)^  " + label + ": (.*)$").Groups[1].Value.TrimEnd();

        /// <summary>The image at path under the active object named root.</summary>
        public static Image Part(string root, string path) => GameObject.Find(root).transform.Find(path).GetComponent<Image>();

        /// <summary>The plug-in's own settings file, beside it.</summary>
        public static string InnerCfg(Script s) => File.ReadAllText(Path.Combine(s.Dir, "plugins", "internal-settings.cfg"));
    }
}
