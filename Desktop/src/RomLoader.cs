/*
 * Reads an embedded resource named "Desktop." plus the given filename from the executing assembly
 * and returns its full contents as a byte array. If the resource is missing, it throws a
 * FileNotFoundException that lists every embedded resource name.
 */
using System;
using System.IO;
using System.Reflection;

public static class RomLoader
{
    public static byte[] Load(string filename)
    {
        // This matches EmbeddedResource tags in .csproj
        var resourceName = $"Desktop.{filename}";
        var assembly = Assembly.GetExecutingAssembly();

        using (var stream = assembly.GetManifestResourceStream(resourceName))
        {
            if (stream == null)
            {
                var names = assembly.GetManifestResourceNames();
                var available = string.Join("\n", names);
                throw new FileNotFoundException($"Could not find embedded ROM: {resourceName}\n\nAvailable embedded files are:\n{available}");
            }

            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
