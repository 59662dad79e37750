/*
 * Repackages mod zip archives found under a Carmodgeddon folder in the working directory into
 * archives in a ZIP_MODS folder, placing each archive's entries under a category folder. Main
 * reads the command-line flags into static fields, ensures ZIP_MODS exists, then runs the car,
 * level and wheel passes in that order. Each pass picks a target archive from the flags and hands
 * every source zip to AddModToZip, which copies the entries across.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace CarmodgeddonUpdater
{
    internal class Program
    {
        /// <summary>
        /// Set only from the command line in Main; these flags decide whether a category's mods
        /// share one archive instead of one archive per source zip.
        /// </summary>
        private static bool combineCars = false;
        private static bool combineWheels = false;
        private static bool combineLevels = false;
        private static bool combineAll = false;
        /// <summary>
        /// Resolved once from the working directory at type initialisation, so every pass writes
        /// into the same ZIP_MODS folder.
        /// </summary>
        private static string ZipModsDir = Path.Combine(Directory.GetCurrentDirectory(), "ZIP_MODS");

        static void Main(string[] args)
        {
            // Arguments are matched exactly and case-sensitively; any other argument is ignored.
            foreach (var arg in args)
            {
                switch (arg)
                {
                    case "combineCars":
                        combineCars = true;
                        break;
                    case "combineWheels":
                        combineWheels = true;
                        break;
                    case "combineLevels":
                        combineLevels = true;
                        break;
                    case "combineAll":
                        combineAll = true;
                        break;
                }
            }

            if (!Directory.Exists(ZipModsDir))
                Directory.CreateDirectory(ZipModsDir);

            // Without a Carmodgeddon folder no pass runs, though ZIP_MODS has already been
            // created.
            if (Directory.Exists(Path.Combine(Directory.GetCurrentDirectory(), "Carmodgeddon")))
            {
                PortCars();
                PortLevels();
                PortWheels();
            }
        }

        private static void PortLevels()
        {
            string levelDir = Path.Combine(Directory.GetCurrentDirectory(), "Carmodgeddon", "Levels");
            if (Directory.Exists(levelDir))
            {
                var files = Directory.EnumerateFiles(levelDir, "*.zip").ToArray();
                System.Console.WriteLine($"Found {files.Length} levels to convert");
                foreach (var file in files)
                {
                    // The target is chosen per file, and combineAll is tested last so it wins. For
                    // example, "combineLevels combineAll" sends every level to
                    // carmodgeddon_mods.zip.
                    var NewZip = Path.Combine(ZipModsDir, Path.GetFileName(file));
                    if (combineLevels)
                        NewZip = Path.Combine(ZipModsDir, "carmodgeddon_levels.zip");
                    if (combineAll)
                        NewZip = Path.Combine(ZipModsDir, "carmodgeddon_mods.zip");
                    // Level entries are stored under a top-level Levels folder.
                    AddModToZip(file, NewZip, "Levels");
                }
            }
        }

        private static void PortCars()
        {
            string carDir = Path.Combine(Directory.GetCurrentDirectory(), "Carmodgeddon", "Vehicles");
            if (Directory.Exists(carDir))
            {
                var files = Directory.EnumerateFiles(carDir, "*.zip").ToArray();
                System.Console.WriteLine($"Found {files.Length} cars to convert");
                foreach (var file in files)
                {
                    var NewZip = Path.Combine(ZipModsDir, Path.GetFileName(file));
                    if (combineCars)
                        NewZip = Path.Combine(ZipModsDir, "carmodgeddon_cars.zip");
                    if (combineAll)
                        NewZip = Path.Combine(ZipModsDir, "carmodgeddon_mods.zip");
                    // Car entries are stored under a top-level Vehicles folder.
                    AddModToZip(file, NewZip, "Vehicles");
                }
            }
        }
        private static void PortWheels()
        {
            string wheelDir = Path.Combine(Directory.GetCurrentDirectory(), "Carmodgeddon", "Wheels");
            if (Directory.Exists(wheelDir))
            {
                var files = Directory.EnumerateFiles(wheelDir, "*.zip").ToArray();
                System.Console.WriteLine($"Found {files.Length} wheels to convert");
                foreach (var file in files)
                {
                    var NewZip = Path.Combine(ZipModsDir, Path.GetFileName(file));
                    if (combineWheels)
                        NewZip = Path.Combine(ZipModsDir, "carmodgeddon_wheels.zip");
                    if (combineAll)
                        NewZip = Path.Combine(ZipModsDir, "carmodgeddon_mods.zip");
                    // Wheels are stored under Vehicles/Wheels, so in a combined archive they sit
                    // beside the car entries.
                    AddModToZip(file, NewZip, "Vehicles/Wheels");
                }
            }
        }

        /// <summary>
        /// Copies every entry of oldZip into newZip under folder. Because newZip is opened in
        /// Update mode, it is created if missing and added to if present, which lets the passes
        /// feed several source zips into one combined archive.
        /// </summary>
        private static void AddModToZip(string oldZip, string newZip, string folder)
        {
            System.Console.WriteLine($"\tAdding contents of {Path.GetFileName(oldZip)} to {Path.GetFileName(newZip)}");
            using (ZipArchive oldArchive = ZipFile.OpenRead(oldZip))
            {
                using (ZipArchive zip = ZipFile.Open(newZip, ZipArchiveMode.Update))
                {
                    foreach (var item in oldArchive.Entries)
                    {
                        // Zip entry names use forward slashes, so the category folder is joined
                        // with "/" rather than Path.Combine.
                        string dest = folder + "/" + item.FullName;
                        var entry = zip.CreateEntry(dest);
                        using (var writer = new BinaryWriter(entry.Open()))
                        using (var reader = new BinaryReader(item.Open()))
                        {
                            // Length is the uncompressed size. The loop copies it in chunks
                            // because ReadBytes takes an int: a 5 GB entry is read as int.MaxValue
                            // bytes and then the remainder.
                            var len = item.Length;
                            while (len > 0)
                            {
                                int size = (len > int.MaxValue) ? int.MaxValue : (int)len;
                                len -= size;
                                writer.Write(reader.ReadBytes(size));
                            }
                        }
                    }
                }
            }
        }
    }
}
