// Stand-in for the engine's player executable. It loads the game's assemblies, builds the scenes, runs the
// RuntimeInitializeOnLoadMethod hooks and the first scene in the engine's order, then runs frames at the target
// frame rate until Application.Quit, and exits with its code. The command line reaches the game unchanged
// (Environment.GetCommandLineArgs); -batchmode and -nographics switch the player to batch mode and a null
// graphics device. The project-wide input actions are loaded before the game starts, and each frame begins with the
// input update. A presenting process (a client or host with graphics) shows its screen and reads its keyboard and
// mouse through PlayerConsole. SIGINT and SIGTERM quit the player the way closing it does (exit code 0).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using QuasaVik.Client.Presentation;
using QuasaVik.Networking;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UnityPlayer
{
    internal static class Program
    {
        /// <summary> Frames per second when the game sets no target frame rate. </summary>
        private const int DefaultFrameRate = 60;

        private static volatile bool s_QuitSignalled;

        private static int Main(string[] args)
        {
            bool batchMode = HasFlag(args, "-batchmode");
            bool noGraphics = HasFlag(args, "-nographics");
            string dataFolder = Path.Combine(AppContext.BaseDirectory, "Data");
            PlayerLoopDriver.Initialize(args, batchMode, noGraphics, dataFolder);

            using PosixSignalRegistration sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnQuitSignal);
            using PosixSignalRegistration sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnQuitSignal);

            List<Assembly> assemblies = LoadAssemblies();
            string inputActions = Path.Combine(AppContext.BaseDirectory, "Input", "QuasaVik.inputactions");
            InputSystem.actions = InputActionAsset.FromJson(File.ReadAllText(inputActions));
            Scenes.Register(new DataAssets(dataFolder, assemblies));
            PlayerLoopDriver.StartUp(assemblies, SceneNames.Bootstrap);
            RunFrames(ClientContext.ShouldPresent ? new PlayerConsole() : null);
            PlayerLoopDriver.Shutdown();
            return PlayerLoopDriver.ExitCode;
        }

        private static void RunFrames(PlayerConsole console)
        {
            var clock = Stopwatch.StartNew();
            double last = 0d;
            while (!PlayerLoopDriver.QuitRequested)
            {
                double now = clock.Elapsed.TotalSeconds;
                console?.RunCommands(now);
                InputSystem.Update();
                PlayerLoopDriver.Frame((float)(now - last));
                console?.PrintIfChanged(now);
                last = now;
                if (s_QuitSignalled)
                {
                    Application.Quit(0);
                }
                int frameRate = Application.targetFrameRate > 0 ? Application.targetFrameRate : DefaultFrameRate;
                double wait = last + 1d / frameRate - clock.Elapsed.TotalSeconds;
                if (wait > 0d)
                {
                    Thread.Sleep((int)Math.Ceiling(wait * 1000d));
                }
            }
        }

        private static void OnQuitSignal(PosixSignalContext context)
        {
            // The main loop quits at the end of its frame; the process is not ended here.
            context.Cancel = true;
            s_QuitSignalled = true;
        }

        /// <summary> The engine's assemblies, then the game's, all beside the player. </summary>
        private static List<Assembly> LoadAssemblies()
        {
            var assemblies = new List<Assembly>();
            foreach (string pattern in new[] { "UnityEngine.dll", "Unity.*.dll", "QuasaVik.*.dll" })
            {
                string[] files = Directory.GetFiles(AppContext.BaseDirectory, pattern);
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string file in files)
                {
                    assemblies.Add(Assembly.Load(AssemblyName.GetAssemblyName(file)));
                }
            }
            return assemblies;
        }

        private static bool HasFlag(string[] args, string flag)
        {
            return Array.Exists(args, a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
        }
    }
}
