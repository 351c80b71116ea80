/*
 * Stands up the plugin and a game world in this process for one test, then tears both down. The
 * constructor sends console output to a buffer, clears static latches and counters, and points the
 * config path at a fresh temporary folder, optionally writing a config there first. It then adds
 * the plugin component before any world component. Helpers create objects from prefabs, make them
 * live, run console commands, step the main loop and inject throwing patches. Dispose destroys
 * every object it created, restores standard output and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using HarmonyLib;
using SolvoBex;
using SolvoBex.Claim;
using SolvoBex.Diagnostics;
using SolvoBex.Patches;
using UnityEngine;
using Xunit;

// Tests share static state and Harmony patches, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CombatPrio.Tests
{
    /// <summary>
    /// Plays the loader's and the game's part as the start does: loads the plugin from a fresh config
    /// folder, then opens a world (server or client) on this machine. Captures standard output.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        internal const long Session = 7;
        internal const string Ram = "BatteringRam";

        private readonly TextWriter _stdout = System.Console.Out;
        private readonly StringWriter _out = new StringWriter();
        private readonly List<GameObject> _objects = new List<GameObject>();
        private readonly string _dir = Directory.CreateTempSubdirectory("combatprio").FullName;

        internal Host(bool server = true, string cfg = null)
        {
            // The synchronized wrapper lets writes from any thread land in the one buffer that
            // Output reads back.
            System.Console.SetOut(TextWriter.Synchronized(_out));
            // These statics outlive a Host, so they are cleared before the new plugin starts
            // counting.
            SortPatches.ClearLatch();
            PrioDiagnostics.Reset();
            ClaimStats.Reset();
            Paths.ConfigPath = _dir;
            // The file is written before the plugin component is added, so the plugin can find it
            // when it starts. With a null cfg the folder stays empty.
            if (cfg != null) File.WriteAllText(CfgPath, cfg);
            PluginObject = Make("BepInEx_Manager");
            PluginObject.AddComponent<Plugin>();

            new ZDOMan(Session);
            ZNet.m_startAsServer = server;
            GameObject world = Make("World");
            world.AddComponent<ZoneSystem>();
            Scene = world.AddComponent<ZNetScene>();
            Console = world.AddComponent<Console>();
            world.AddComponent<Chat>();
            Net = world.AddComponent<ZNet>();
        }

        internal GameObject PluginObject { get; }
        internal ZNetScene Scene { get; }
        internal Console Console { get; }
        internal ZNet Net { get; }
        internal string CfgPath => Path.Combine(_dir, "com.elleno.CombatPrio.cfg");
        internal string Output => _out.ToString();

        /// <summary>A config with claim on and the ram listed, plus any other lines.</summary>
        internal static string ClaimCfg(string extra = "") =>
            "[3 - Abandoned ram claim]\nEnable = true\nExact Names = " + Ram + "\n" + extra;

        internal ZDO Spawn(string prefabName, float x = 0f, params Type[] parts)
        {
            Scene.AddPrefab(prefabName, parts);
            // Each object sits on the x axis and is keyed by the stable hash of its prefab name,
            // which Names later maps back to the prefab's name.
            return ZDOMan.instance.CreateNewZDO(new Vector3(x, 0f, 0f), prefabName.GetStableHashCode());
        }

        internal T Live<T>(ZDO zdo) where T : Component
        {
            GameObject go = Scene.CreateObject(zdo);
            // Tracking the object lets Dispose destroy it along with everything else.
            _objects.Add(go);
            return go.GetComponent<T>();
        }

        internal Player NewPlayer(long owner, long id, float x = 0f)
        {
            ZDO zdo = Spawn("Player", x, typeof(Player));
            zdo.SetOwner(owner);
            Player player = Live<Player>(zdo);
            player.m_playerID = id;
            return player;
        }

        /// <summary>A listed ram with a cart and a seat, owned by owner and used by user.</summary>
        internal ZDO RamOf(long owner, long user, float x = 0f)
        {
            ZDO zdo = Spawn(Ram, x, typeof(Vagon), typeof(Chair));
            zdo.SetOwner(owner);
            // Owner and user are set separately, so a test can make the ram's user differ from its
            // owner.
            zdo.Set(ZDOVars.s_user, user);
            zdo.Set(ZDOVars.s_inUse, true);
            return zdo;
        }

        internal string Type(string line)
        {
            // Only the lines this command adds are returned. For example, with 3 lines before and
            // 5 after, the last 2 are joined.
            int mark = Console.m_lines.Count;
            Console.TryRunCommand(line);
            return string.Join("\n", Console.m_lines.Skip(mark));
        }

        internal static List<string> Names(IEnumerable<ZDO> objects) =>
            objects.Select(z => ZNetScene.instance.GetPrefab(z.GetPrefab()).name).ToList();

        /// <summary>Steps the main loop until done is true or seconds pass; returns done's last answer.</summary>
        internal static bool StepUntil(Func<bool> done, float seconds)
        {
            float end = Time.unscaledTime + seconds;
            while (!done() && Time.unscaledTime < end)
            {
                MainLoop.Step();
                // The sleep lets unscaled time advance between steps so the deadline can pass.
                Thread.Sleep(20);
            }
            // Checking again after the loop counts a condition that turned true on the last step.
            return done();
        }

        /// <summary>Makes the named game method throw until disposed.</summary>
        internal static IDisposable Fault(Type type, string method)
        {
            var harmony = new Harmony("tests.fault");
            // A prefix that throws keeps the original method from running at all.
            harmony.Patch(AccessTools.Method(type, method), prefix: new HarmonyMethod(typeof(Host), nameof(Throw)));
            return new Unpatch(harmony);
        }

        /// <summary>
        /// It is declared bool to fit the prefix signature, but it never returns.
        /// </summary>
        private static bool Throw() => throw new InvalidOperationException("injected");

        private GameObject Make(string name)
        {
            var go = new GameObject(name);
            _objects.Add(go);
            return go;
        }

        public void Dispose()
        {
            foreach (GameObject go in _objects)
            {
                UnityEngine.Object.Destroy(go);
            }
            System.Console.SetOut(_stdout);
            // The recursive delete also removes any files the plugin wrote into the folder.
            Directory.Delete(_dir, true);
        }

        private sealed class Unpatch : IDisposable
        {
            private readonly Harmony _harmony;

            internal Unpatch(Harmony harmony) => _harmony = harmony;

            /// <summary>
            /// This removes every patch made under the "tests.fault" id.
            /// </summary>
            public void Dispose() => _harmony.UnpatchSelf();
        }
    }
}
