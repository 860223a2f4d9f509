// Stand-in host start: sets Paths.ConfigPath, adds the other plug-ins and the Plugin component to new GameObjects as
// BepInEx's chain loader does, loads the maker scene (or, with --studio, a studio scene) as the game does when the
// player enters it, runs frames at about 60 a second until stopped, and destroys the plugin on exit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using AIChara;
using BepInEx;
using HS2_ZALNEZOSlotCommandServer;
using UnityEngine;

namespace StandInHost
{
    public sealed class Host
    {
        readonly string _root;
        readonly bool _studio;
        Thread _thread;
        volatile bool _stop;
        readonly ManualResetEventSlim _started = new ManualResetEventSlim(false);
        Exception _startError;
        public GameObject PluginObject;
        public List<ChaControl> Characters = new List<ChaControl>();

        public Host(string root, bool studio) { _root = root; _studio = studio; }

        public void Start()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "main" };
            _thread.Start();
            _started.Wait();
            if (_startError != null) throw new Exception("host start failed", _startError);
        }

        void Run()
        {
            try
            {
                EngineLoop.SetMainThread();
                Paths.ConfigPath = Path.Combine(_root, "BepInEx", "config");
                GameObject manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
                // Only these two plug-in components are added, in this fixed order, onto the one
                // manager object. BepInEx's chain loader instead finds each plug-in assembly in
                // its plugins folder and orders the plug-ins by their declared dependencies before
                // adding them.
                manager.AddComponent<MoreAccessoriesAIS.MoreAccessories>();
                PluginObject = manager;
                manager.AddComponent<Plugin>();
                EngineLoop.RunFrame(1f / 60f);
                if (_studio) Characters = GameStandIn.Scenes.LoadStudio(2);
                else Characters.Add(GameStandIn.Scenes.LoadMaker(1));
                foreach (ChaControl cha in Characters)
                {
                    cha.gameObject.AddComponent<KoiClothesOverlayX.KoiClothesOverlayController>();
                    cha.gameObject.AddComponent<PushUpAI.PushUpController>();
                }
            }
            catch (Exception ex) { _startError = ex; }
            _started.Set();
            if (_startError != null) return;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            double last = 0;
            while (!_stop)
            {
                double now = sw.Elapsed.TotalSeconds;
                EngineLoop.RunFrame((float)(now - last));
                last = now;
                // Each frame's delta time is the measured wall-clock gap since the previous frame,
                // and the loop then sleeps for whatever is left of a 1/60-second budget. Unity
                // itself paces frames by its vsync and target frame rate settings.
                double wait = 1.0 / 60 - (sw.Elapsed.TotalSeconds - now);
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            UnityEngine.Object.Destroy(PluginObject);
            EngineLoop.Reset();
        }

        public void Stop()
        {
            _stop = true;
            _thread?.Join();
        }

        /// <summary>A typed line stands for what the player does in the game window.</summary>
        public string Command(string line)
        {
            string[] p = line.Trim().Split(new[] { ' ' }, 2);
            switch (p[0])
            {
                case "drop":
                    EngineLoop.Invoke(() => DragAndDrop.DragAndDrop.OnFiles(new List<string> { Path.GetFullPath(p[1].Trim()) }));
                    return "dropped";
                case "picker":
                    string[] a = p[1].Split(' ');
                    EngineLoop.Invoke(() => GameStandIn.Scenes.OpenPicker(int.Parse(a[0]), int.Parse(a[1])));
                    return "picker open";
                case "close":
                    EngineLoop.Invoke(GameStandIn.Scenes.ClosePicker);
                    return "picker closed";
                default:
                    return "commands: drop <path> | picker <slot> <ci> | close";
            }
        }

        static void Main(string[] args)
        {
            var host = new Host(Directory.GetCurrentDirectory(), Array.IndexOf(args, "--studio") >= 0);
            var exit = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; exit.Set(); };
            host.Start();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    try { Console.WriteLine(host.Command(line)); }
                    catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
                }
            }) { IsBackground = true }.Start();
            exit.Wait();
            host.Stop();
        }
    }
}
