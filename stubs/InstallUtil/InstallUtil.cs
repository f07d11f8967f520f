// Stand-in for the .NET Framework's InstallUtil.exe, which Mono lacks in that form (its own
// installutil rejects /i). Usage: InstallUtil.bin /i|/u [/name=value ...] assembly
// /i runs Install then Commit of every [RunInstaller(true)] installer of the assembly, /u runs
// Uninstall; the other /name=value arguments go into the installers' InstallContext. It logs to
// <assembly>.InstallLog beside the assembly and exits non-zero on a failure.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;

static class InstallUtil
{
    static int Main(string[] args)
    {
        bool uninstall = false;
        string assemblyPath = null;
        InstallContext context = new InstallContext();
        foreach (string arg in args)
        {
            if (arg == "/i" || arg == "/u")
                uninstall = arg == "/u";
            else if (arg.StartsWith("/") && arg.IndexOf('=') > 0)
                context.Parameters[arg.Substring(1, arg.IndexOf('=') - 1)] = arg.Substring(arg.IndexOf('=') + 1);
            else
                assemblyPath = Path.GetFullPath(arg);
        }
        if (assemblyPath == null)
        {
            Console.Error.WriteLine("Usage: InstallUtil.bin /i|/u [/name=value ...] assembly");
            return 2;
        }
        context.Parameters["assemblypath"] = assemblyPath;
        string log = Path.ChangeExtension(assemblyPath, ".InstallLog");
        try
        {
            foreach (Type type in Assembly.LoadFrom(assemblyPath).GetTypes())
            {
                RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (run == null || !run.RunInstaller || !typeof(Installer).IsAssignableFrom(type))
                    continue;
                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = context;
                IDictionary state = new Hashtable();
                if (uninstall)
                {
                    installer.Uninstall(state);
                }
                else
                {
                    installer.Install(state);
                    installer.Commit(state);
                }
                File.AppendAllText(log, (uninstall ? "Uninstalled " : "Installed ") + type.FullName + Environment.NewLine);
            }
            return 0;
        }
        catch (Exception e)
        {
            File.AppendAllText(log, e + Environment.NewLine);
            Console.Error.WriteLine(e);
            return 1;
        }
    }
}
