/*
 * Decides whether to show the release notes by comparing the running version with the last version
 * recorded as seen in a text file, and updates that record after they are shown. Versions are
 * compared only on major, minor and build.
 */
using System;
using System.IO;

namespace MiVeterinaria.Services
{
    public sealed class WhatsNewService
    {
        private readonly string path;

        public WhatsNewService(string stateDirectory)
        {
            path = Path.Combine(stateDirectory, "novedades-vistas.txt");
        }

        private static Version Release(Version version) =>
            new Version(version.Major, version.Minor, Math.Max(0, version.Build));

        public bool ShouldShow(Version current)
        {
            try
            {
                // A missing or unparseable file means the notes are shown, but a read or
                // permission error hides them.
                return !File.Exists(path)
                    || !Version.TryParse(File.ReadAllText(path).Trim(), out Version seen)
                    || Release(seen) < Release(current);
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        public void MarkSeen(Version current)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            current = Release(current);
            // The stored version never moves backward. Writing to a temporary file and then
            // replacing or moving it means the file is never left half written.
            if (File.Exists(path)
                && Version.TryParse(File.ReadAllText(path).Trim(), out Version seen)
                && Release(seen) >= current)
                return;

            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, current.ToString(3));
                if (File.Exists(path))
                    File.Replace(temp, path, null);
                else
                    File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
