using System;
using System.IO;

namespace VCardVcfViewer.Tests;

/// <summary>A fresh folder under the system temp path for one test, removed afterwards.</summary>
public abstract class TempFolder : IDisposable
{
    protected readonly string Folder = Directory.CreateTempSubdirectory("vcfviewer-").FullName;

    protected string Write(string name, string text)
    {
        string path = Path.Combine(Folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose() => Directory.Delete(Folder, true);
}
