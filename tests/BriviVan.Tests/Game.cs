/*
 * Game gives each test a temporary root named with a GUID, writes blueprint and config files under
 * a BepInEx folder beneath Profile or Root, and launches example.dll through dotnet with those
 * folders as arguments. It pipes the given commands plus quit to the process's input and returns
 * its output. Static helpers pick `list` lines by object name and parse the vectors printed in
 * them. Dispose deletes the folders.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace BriviVan.Tests
{
    /// <summary>A game folder for one test, played by the host program in its own process.</summary>
    internal sealed class Game : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "brivivan-" + Guid.NewGuid().ToString("N"));
        public string Profile;
        /// <summary>
        /// With Profile null, all paths resolve under Root; setting it moves config, blueprints and
        /// bakes together.
        /// </summary>
        public string BepInEx => Path.Combine(Profile ?? Root, "BepInEx");
        public string ConfigFile => Path.Combine(BepInEx, "config", "PrefabBaker.cfg");
        public string PlanBuild => Path.Combine(BepInEx, "config", "PlanBuild");
        public string Bakes => Path.Combine(BepInEx, "PrefabBakerBakes");

        public Game() { Directory.CreateDirectory(Root); }

        /// <summary>A PlanBuild line: prefab;category;x;y;z;rotation;info;scale.</summary>
        public static string Piece(string prefab, float x, float y, float z, string rotation = "0;0;0;1", string scale = "1;1;1") =>
            string.Join(";", prefab, "Misc", F(x), F(y), F(z), rotation, "", scale);

        /// <summary>
        /// Invariant culture keeps "." as the decimal point on any machine, matching the parsing in
        /// Vector.
        /// </summary>
        private static string F(float value) => value.ToString(CultureInfo.InvariantCulture);

        public void Blueprint(string name, params string[] pieces)
        {
            Directory.CreateDirectory(PlanBuild);
            // The file is overwritten on each call: nine header lines, ending with #Pieces, then
            // the piece lines.
            File.WriteAllLines(Path.Combine(PlanBuild, name + ".blueprint"),
                new[] { "#Name:" + name, "#Creator:tests", "#Description:", "#Category:Misc", "#Center:", "#Coordinates:0,0,0", "#Rotation:0,0,0", "#SnapPoints", "#Pieces" }.Concat(pieces));
        }

        public void Settings(params string[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            // The whole config is replaced, so keys from an earlier Settings call do not survive.
            File.WriteAllLines(ConfigFile, new[] { "[General]" }.Concat(lines));
        }

        public string Setting(string key) =>
            File.ReadAllLines(ConfigFile).Select(l => l.Split('=')).Where(p => p.Length == 2 && p[0].Trim() == key).Select(p => p[1].Trim()).Single();

        /// <summary>Runs the host with the commands, then quit; returns its output.</summary>
        public string Run(params string[] commands)
        {
            var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
            info.ArgumentList.Add(Root);
            if (Profile != null) info.ArgumentList.Add(Profile);
            using Process process = Process.Start(info);
            // Stderr is drained asynchronously while stdout is read, so a full error pipe cannot
            // stall the child before it exits.
            var errors = process.StandardError.ReadToEndAsync();
            foreach (string command in commands.Append("quit")) process.StandardInput.WriteLine(command);
            // Closing input ends the stream after the final quit.
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // The run fails on a nonzero exit code or any text on stderr, and the failure message
            // shows both streams.
            Assert.True(process.ExitCode == 0 && errors.Result.Length == 0, output + errors.Result);
            return output;
        }

        /// <summary>The `list` lines of objects with this name (or its clone).</summary>
        public static string[] Objects(string output, string name) =>
            output.Split('\n').Where(l => l.TrimStart().StartsWith(name + " (") || l.TrimStart().StartsWith(name + "(Clone) (")).ToArray();

        /// <summary>The first vector that follows the label in a line, such as the position after the name.</summary>
        public static float[] Vector(string line, string label = "")
        {
            // Takes the first "(x, y, z)" after the label, such as "rot=(0.0, 90.0, 0.0)"; the
            // numbers may not use exponents.
            Match match = new Regex(Regex.Escape(label) + @"\((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)").Match(line);
            Assert.True(match.Success, line);
            return Enumerable.Range(1, 3).Select(i => float.Parse(match.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
        }

        public static void Near(float[] expected, float[] actual, float tolerance = 0.02f)
        {
            for (int i = 0; i < 3; i++) Assert.True(Math.Abs(expected[i] - actual[i]) <= tolerance, "expected (" + string.Join(", ", expected) + ") got (" + string.Join(", ", actual) + ")");
        }

        public void Dispose()
        {
            // Both folders are deleted recursively, skipping Profile when it is null or was never
            // created.
            foreach (string folder in new[] { Root, Profile }.Where(f => f != null && Directory.Exists(f))) Directory.Delete(folder, true);
        }
    }
}
