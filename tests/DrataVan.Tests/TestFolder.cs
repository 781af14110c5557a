using System;
using System.IO;

namespace DrataVan.Tests
{
    internal static class TestFolder
    {
        public static string Create()
        {
            string path = Path.Combine(Path.GetTempPath(), "dratavan-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
