using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

// Harmony patches are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExtractionButtonMod.Tests
{
    /// <summary>
    /// A host folder with an optional config file, the console captured as the log, and the plug-in
    /// loaded as the example loads it.
    /// </summary>
    internal sealed class ModHost : IDisposable
    {
        public const string Guid = "com.user.repo.extractionbutton";

        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        private readonly string _root = Directory.CreateTempSubdirectory().FullName;
        private GameObject _plugin;
        private ExtractionLevel _level;

        public ModHost(string config = null)
        {
            Paths.GameRootPath = _root;
            Chainloader.PluginInfos.Clear();
            if (config != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, "[General]\n" + config + "\n");
            }

            Console.SetOut(_log);
        }

        public string ConfigPath => Path.Combine(_root, "BepInEx", "config", Guid + ".cfg");

        public string Log => _log.ToString();

        public static ModHost Loaded(string config = null)
        {
            var host = new ModHost(config);
            host.Load();
            return host;
        }

        public void Load() => _plugin = Example.Program.LoadPlugin();

        public void Unload()
        {
            UnityEngine.Object.Destroy(_plugin);
            _plugin = null;
        }

        /// <summary>
        /// A level after its setup, and generated.
        /// </summary>
        public ExtractionLevel Level(bool shop = false, Action<ExtractionLevel> beforeGeneration = null)
        {
            _level = new ExtractionLevel(shop);
            _level.Point.ShopSetup();
            beforeGeneration?.Invoke(_level);
            SemiFunc.levelGenerated = true;
            _level.Frames(1);
            return _level;
        }

        /// <summary>
        /// A level whose point the player has activated by leaving the truck, with the haul in it
        /// and the tube down.
        /// </summary>
        public ExtractionLevel ActiveLevel(int haul, int goal, bool shop = false)
        {
            ExtractionLevel level = Level(shop);
            level.Point.haulItems.Add(haul);
            level.Point.haulGoal = goal;
            level.Point.ActivateTheFirstExtractionPointAutomaticallyWhenAPlayerLeaveTruck();
            level.Frames(60);
            return level;
        }

        public void Dispose()
        {
            _level?.Dispose();
            if (_plugin != null)
            {
                Unload();
            }

            Console.SetOut(_console);
            Directory.Delete(_root, true);
        }
    }

    internal static class PointFields
    {
        public static T Get<T>(this ExtractionPoint point, string field) => Traverse.Create(point).Field(field).GetValue<T>();

        public static void Set<T>(this ExtractionPoint point, string field, T value) => Traverse.Create(point).Field(field).SetValue(value);
    }
}
