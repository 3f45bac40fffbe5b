using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Runs a built program as a user does, "dotnet tool.dll args", in a temporary folder of its own.
/// </summary>
class Cli
{
    public readonly string Dir = Directory.CreateTempSubdirectory("pc6tools").FullName;
    readonly string Tool;

    public Cli(string tool) { Tool = tool; }

    public (int Code, string Out) Run(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        psi.Environment["LC_ALL"] = "C.UTF-8";
        psi.ArgumentList.Add(System.IO.Path.Combine(AppContext.BaseDirectory, Tool + ".dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        string o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, o);
    }

    public string Path(string name) => System.IO.Path.Combine(Dir, name);
    public byte[] Read(string name) => File.ReadAllBytes(Path(name));
    public void Write(string name, byte[] data) => File.WriteAllBytes(Path(name), data);
    public void Write(string name, string text) => File.WriteAllText(Path(name), text);

    /// <summary>Bytes that differ from their neighbours, so a shifted or mixed-up copy shows.</summary>
    public static byte[] Pattern(int length, int seed = 0) => Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed + i / 251)).ToArray();
}
