// Stand-in for the game engine generalszh.exe: it records how it was started (its version, its
// arguments and the launcher's environment variables) in the user data folder it is given, then
// exits. release-server.py builds it with the version that it publishes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

static class Engine
{
    static void Main(string[] args)
    {
        var version = (AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyInformationalVersionAttribute));
        var lines = new List<string> { "version=" + version.InformationalVersion, "arguments=" + string.Join(" ", args) };
        foreach (var name in new[] { "GENERALSZH_USER_DATA", "CNC_GENERALS_ZH_PATH", "CNC_GENERALS_PATH", "CNC_ZH_LANGUAGE", "CNC_GENERALS_LANGUAGE" })
            lines.Add(name + "=" + Environment.GetEnvironmentVariable(name));
        File.WriteAllLines(Path.Combine(Environment.GetEnvironmentVariable("GENERALSZH_USER_DATA"), "generalszh-start.txt"), lines);
    }
}
