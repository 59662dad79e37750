/*
 * Exercises the updater end to end. Each test builds zip mods under a temporary Carmodgeddon
 * folder, runs the built program with dotnet in that folder, and inspects the archives it leaves
 * in ZIP_MODS. MakeMods must run before Run for any mod to be found. Read, Ported and Archives
 * turn source and output zips into comparable lists of entry names and texts, so expected output
 * is derived from the sources rather than written out by hand. Run fails the test on any nonzero
 * exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace CarmodgeddonUpdater.Tests
{
    // Each test starts the built program as a user does, in a fresh folder of hand-made mods.
    public class ProgramTests : IDisposable
    {
        // Category subfolder, the folder its entries are nested under, and the mod's name.
        private static readonly (string Category, string Folder, string Name)[] Mods =
        {
            ("Vehicles", "Vehicles", "car1"), ("Vehicles", "Vehicles", "car2"),
            ("Levels", "Levels", "level1"), ("Levels", "Levels", "level2"),
            ("Wheels", "Vehicles/Wheels", "wheel1"), ("Wheels", "Vehicles/Wheels", "wheel2"),
        };

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own empty temporary root,
        /// which Dispose removes with everything in it.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() => Directory.Delete(root, true);

        private string Source(string category, string name) => Path.Combine(root, "Carmodgeddon", category, name + ".zip");

        /// <summary>
        /// Output("") yields the ZIP_MODS folder itself, which Archives lists.
        /// </summary>
        private string Output(string name) => Path.Combine(root, "ZIP_MODS", name);

        // Makes every mod of Mods; wheel2 holds a folder entry and a nested path.
        private void MakeMods()
        {
            foreach (var mod in Mods)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Source(mod.Category, mod.Name)));
                using (var zip = ZipFile.Open(Source(mod.Category, mod.Name), ZipArchiveMode.Create))
                {
                    // wheel2 gets three entries so that a directory entry and a subfolder path
                    // must survive porting; every other mod gets one text entry.
                    var names = mod.Name == "wheel2" ? new[] { "wheel2.txt", "rims/", "rims/rim.txt" } : new[] { mod.Name + ".txt" };
                    // A name ending in a slash is given no text, so it reads back as a folder
                    // entry with empty content.
                    foreach (var name in names)
                        using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                            if (!name.EndsWith("/"))
                                writer.Write(mod.Name + ":" + name);
                }
            }
        }

        /// <summary>
        /// Gives pairs of entry path and text in archive order; callers sort them when order is not
        /// part of the rule being checked.
        /// </summary>
        private static List<(string, string)> Read(string path)
        {
            using (var zip = ZipFile.OpenRead(path))
                return zip.Entries.Select(e => (e.FullName, new StreamReader(e.Open()).ReadToEnd())).ToList();
        }

        // The entries that porting one mod must write: the source's, nested under its folder.
        private IEnumerable<(string, string)> Ported((string Category, string Folder, string Name) mod) =>
            Read(Source(mod.Category, mod.Name)).Select(e => (mod.Folder + "/" + e.Item1, e.Item2));

        /// <summary>
        /// Gives the sorted names of every file in ZIP_MODS; GetFiles throws if that folder does
        /// not exist.
        /// </summary>
        private string[] Archives() => Directory.GetFiles(Output("")).Select(Path.GetFileName).OrderBy(n => n).ToArray();

        private string Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = root, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CarmodgeddonUpdater.dll"));
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            using (var process = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps a full redirected pipe from blocking
                // the child process.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        [Fact]
        public void PortsEachModIntoItsOwnArchive()
        {
            MakeMods();
            // Kept to prove that porting leaves the source archive unchanged byte for byte.
            var source = File.ReadAllBytes(Source("Wheels", "wheel2"));

            var output = Run();

            Assert.Contains("Found 2 cars to convert", output);
            Assert.Contains("Found 2 levels to convert", output);
            Assert.Contains("Found 2 wheels to convert", output);
            // The Mods order car1, car2, level1, level2, wheel1, wheel2 is already alphabetical,
            // so it matches the sorted listing.
            Assert.Equal(Mods.Select(m => m.Name + ".zip"), Archives());
            foreach (var mod in Mods)
                Assert.Equal(Ported(mod), Read(Output(mod.Name + ".zip")));
            Assert.Equal(source, File.ReadAllBytes(Source("Wheels", "wheel2")));
        }

        [Theory]
        [InlineData("combineCars", "Vehicles", "carmodgeddon_cars.zip")]
        [InlineData("combineLevels", "Levels", "carmodgeddon_levels.zip")]
        [InlineData("combineWheels", "Wheels", "carmodgeddon_wheels.zip")]
        public void CombinesOneCategory(string flag, string category, string combined)
        {
            MakeMods();

            Run(flag);

            // Only the flagged category collapses into one archive; each other mod is still ported
            // on its own.
            var others = Mods.Where(m => m.Category != category).Select(m => m.Name + ".zip");
            Assert.Equal(others.Append(combined).OrderBy(n => n), Archives());
            var entries = Mods.Where(m => m.Category == category).SelectMany(Ported);
            Assert.Equal(entries.OrderBy(e => e), Read(Output(combined)).OrderBy(e => e));
        }

        [Fact]
        public void CombineAllMergesEverythingCarsThenLevelsThenWheels()
        {
            MakeMods();

            // combineAll covers cars too, so together with combineCars the result is still a
            // single archive.
            Run("combineCars", "combineAll");

            Assert.Equal(new[] { "carmodgeddon_mods.zip" }, Archives());
            var entries = Read(Output("carmodgeddon_mods.zip"));
            // Slices follow the category entry counts: Vehicles 2, Levels 2, Wheels 4 (wheel1 one,
            // wheel2 three). So at ends at 8, which must equal the total.
            int at = 0;
            foreach (var category in new[] { "Vehicles", "Levels", "Wheels" })
            {
                // Within one category the folder listing sets the order.
                var expected = Mods.Where(m => m.Category == category).SelectMany(Ported).OrderBy(e => e).ToList();
                Assert.Equal(expected, entries.Skip(at).Take(expected.Count).OrderBy(e => e));
                at += expected.Count;
            }
            Assert.Equal(at, entries.Count);
        }

        [Fact]
        public void WrongCaseArgumentIsIgnoredAndMissingCategorySkipped()
        {
            MakeMods();
            Directory.Delete(Path.Combine(root, "Carmodgeddon", "Levels"), true);

            // The lowercase flag combines nothing, so the four remaining mods come out as separate
            // archives.
            var output = Run("combineall");

            // Nothing mentioning levels is printed when the Levels folder is absent, not even a
            // zero count.
            Assert.DoesNotContain("levels", output);
            Assert.Equal(new[] { "car1.zip", "car2.zip", "wheel1.zip", "wheel2.zip" }, Archives());
        }

        [Fact]
        public void NoModFolderStillCreatesEmptyOutputFolder()
        {
            // No mods are made, so no Carmodgeddon folder exists; Archives would throw unless the
            // program still created ZIP_MODS.
            Run();

            Assert.Empty(Archives());
        }
    }
}
