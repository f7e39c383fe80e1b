// Stand-in for the framework's InstallUtil.exe, which Mono lacks: Mono's installutil takes neither /i nor /Name=Value,
// and Mono's Installer base class runs no nested installers. This one runs
//   InstallUtil.exe [/i | /u] [/Name[=Value] ...] <assembly>
// through TransactedInstaller and AssemblyInstaller: each installer's own step, then those of the installers it holds.
// An install that fails is rolled back. Exit code 0, or -1 on failure.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

static class InstallUtil
{
    static int Main(string[] args)
    {
        string[] commandLine = args.Where(arg => arg.StartsWith("/")).Select(arg => arg.Substring(1)).ToArray();
        InstallContext context = new InstallContext(null, commandLine);
        foreach (string[] parameter in commandLine.Select(arg => arg.Split(new[] { '=' }, 2)))
        {
            context.Parameters[parameter[0]] = parameter.Length > 1 ? parameter[1] : "true"; // Mono lower-cases the values
        }

        AssemblyInstaller assemblyInstaller = new AssemblyInstaller(args.Last(), commandLine);
        foreach (Type type in Assembly.LoadFrom(args.Last()).GetTypes().Where(type => type.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true))
        {
            assemblyInstaller.Installers.Add((Installer)Activator.CreateInstance(type));
        }

        TransactedInstaller installer = new TransactedInstaller();
        installer.Installers.Add(assemblyInstaller);
        Hashtable state = new Hashtable();
        bool uninstall = context.IsParameterTrue("u");
        try
        {
            // Only Install or Uninstall runs here, and never Commit. The framework's InstallUtil
            // commits after every install succeeds.
            Run(installer, context, each => { if (uninstall) each.Uninstall(state); else each.Install(state); });
            context.LogMessage(uninstall ? "The uninstall has completed." : "The install has completed.");
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine(context.IsParameterTrue("ShowCallStack") ? ex.ToString() : ex.Message);
            if (!uninstall)
            {
                context.LogMessage("Rolling back...");
                try
                {
                    Run(installer, context, each => each.Rollback(state));
                }
                catch (Exception rollbackException)
                {
                    Console.WriteLine(rollbackException.Message);
                }
            }

            return -1;
        }
    }

    private static void Run(Installer installer, InstallContext context, Action<Installer> step)
    {
        installer.Context = context;
        try
        {
            step(installer);
        }
        finally
        {
            foreach (Installer nested in installer.Installers.Cast<Installer>().ToArray())
            {
                Run(nested, context, step);
            }
        }
    }
}
