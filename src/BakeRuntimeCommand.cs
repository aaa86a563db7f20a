using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Object = UnityEngine.Object;


namespace BriviVan
{
    /// <summary>
    /// Player console command for the blueprints in the PlanBuild config folder:
    ///     bake                      Bakes all source blueprints again
    ///     bake name                 Bakes one blueprint once
    ///
    /// Console autocomplete displays blueprint base file names,
    /// never the inner blueprint .name value.
    /// </summary>
    internal class BakeRuntimeCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name { get { return "bake"; } }
        public override string Help { get { return "bake [blueprintName] — omit name to bake all source blueprints"; } }

        public override List<string> CommandOptionList()
        {
            string dir = Path.Combine(BepInEx.Paths.ConfigPath, "PlanBuild");
            if (!Directory.Exists(dir))
                return new List<string>();

            try
            {
                return Directory.GetFiles(dir, "*.blueprint")
                    .Select(p => Path.GetFileNameWithoutExtension(p))
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }

        public override void Run(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                BriviVan.BeginAll(BelbevanPlugin.Instance);
                return;
            }

            if (args.Length == 1)
            {
                BriviVan.Begin(BelbevanPlugin.Instance, args[0]);
                return;
            }

            Jotunn.Logger.LogWarning("[PrefabBaker] Usage: " + Help);
        }
    }
}
