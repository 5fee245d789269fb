using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using ExtractionButtonMod;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The host: loads the plug-in as the loader does when the game starts, plays one extraction
    /// on a level, and unloads the plug-in at the end.
    /// </summary>
    public static class Program
    {
        private const string Usage = "usage: dotnet run --project example -- HAUL GOAL machine|pedestal [shop]";

        public static int Main(string[] args)
        {
            if (args.Length < 3 || args.Length > 4 ||
                !int.TryParse(args[0], out int haul) || !int.TryParse(args[1], out int goal) ||
                (args[2] != "machine" && args[2] != "pedestal") ||
                (args.Length == 4 && args[3] != "shop"))
            {
                Console.WriteLine(Usage);
                return 2;
            }

            GameObject plugin = LoadPlugin();
            using (var level = new ExtractionLevel(shop: args.Length == 4))
            {
                level.AddCrate(level.Point.shopStation.position);
                level.Point.ShopSetup();
                Print("level set up", level);

                SemiFunc.levelGenerated = true;
                level.Frames(1);
                Print("level generated", level);

                level.Point.ActivateTheFirstExtractionPointAutomaticallyWhenAPlayerLeaveTruck();
                level.Point.haulItems.Add(haul);
                level.Point.haulGoal = goal;
                level.Frames(180);
                Print($"player left the truck, 3 s with ${haul} of ${goal}", level);

                level.Press(pedestal: args[2] == "pedestal");
                Print($"{args[2]} button pressed", level);

                level.Frames(60);
                Print("1 s later", level);
            }

            UnityEngine.Object.Destroy(plugin);
            return 0;
        }

        /// <summary>
        /// What the loader does: registers the plug-in's metadata, then adds the plug-in to a game
        /// object, which runs its Awake. Destroying the game object runs its OnDestroy.
        /// </summary>
        public static GameObject LoadPlugin()
        {
            BepInPlugin metadata = typeof(ExtractionButtonPlugin).GetCustomAttribute<BepInPlugin>();
            Chainloader.PluginInfos[metadata.GUID] = new BepInEx.PluginInfo { Metadata = metadata };
            var host = new GameObject("BepInEx_Manager");
            host.AddComponent<ExtractionButtonPlugin>();
            return host;
        }

        private static void Print(string step, ExtractionLevel level)
        {
            Console.WriteLine($"{step}: state {level.Point.CurrentState}, pedestal {(level.PedestalShown ? "shown" : "hidden")} at {level.Point.shopStation.position}");
        }
    }
}
