using System;
using System.IO;

namespace SyvaRel.Tests
{
    /// <summary>
    /// Each test runs in a new temporary working folder with an empty profiles folder, since the
    /// program finds its profiles relative to the working folder.
    /// </summary>
    public class WorkingFolder : IDisposable
    {
        private String previous = Directory.GetCurrentDirectory();
        private String folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public WorkingFolder()
        {
            Directory.CreateDirectory(Path.Combine(folder, "profiles"));
            Directory.SetCurrentDirectory(folder);
        }

        protected static void WriteProfile(String name, String text)
        {
            File.WriteAllText("profiles/" + name + ".txt", text);
        }

        protected static String ReadProfile(String name)
        {
            return File.ReadAllText("profiles/" + name + ".txt");
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previous);
            Directory.Delete(folder, true);
        }
    }
}
