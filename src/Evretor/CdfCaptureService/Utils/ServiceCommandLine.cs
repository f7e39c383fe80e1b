/*
 * Splits the command line into two groups: plain switches, which the Is properties query
 * case-insensitively, and arguments holding "=" or /SCM, which are kept whole for InstallUtil. One
 * shared Instance holds the result. ProcessArgs clears both groups first, so each call replaces
 * the previous parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.Evretor.CdfCapture.Service.Utils
{
    /// <summary>
    /// The switches that <see cref="Program"/> was started with.
    /// </summary>
    internal class ServiceCommandLine
    {
        private readonly HashSet<string> _switches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static ServiceCommandLine Instance { get; } = new ServiceCommandLine();

        /// <summary>
        /// The /Name=Value switches (and /SCM) that are handed on to InstallUtil.
        /// </summary>
        public IList<string> InstallerArgs { get; } = new List<string>();

        /// <summary>
        /// Help is taken from either /? or /help.
        /// </summary>
        public bool IsHelp => _switches.Contains("?") || _switches.Contains("help");
        public bool IsInstall => _switches.Contains("install");
        public bool IsUninstall => _switches.Contains("uninstall");
        public bool IsFlush => _switches.Contains("flush");
        public bool IsRotate => _switches.Contains("rotate");
        public bool IsApplyConfig => _switches.Contains("applyconfig");
        public bool IsStop => _switches.Contains("stop");
        public bool IsRun => _switches.Contains("run");
        public bool IsDebug => _switches.Contains("debug");
        public bool NoConsole => _switches.Contains("noconsole");

        public void ProcessArgs(string[] args)
        {
            _switches.Clear();
            InstallerArgs.Clear();
            // Only arguments longer than one character that start with "/" or "-" count; others,
            // and a lone "/", are ignored.
            foreach (string arg in args.Where(arg => arg.Length > 1 && (arg[0] == '/' || arg[0] == '-')))
            {
                // "/LogFile=x.log" gives the name "LogFile" and goes whole to InstallerArgs;
                // "-Flush" gives "Flush", which IsFlush matches.
                string name = arg.Substring(1).Split('=')[0];
                if (arg.Contains("=") || name.Equals("SCM", StringComparison.OrdinalIgnoreCase))
                {
                    InstallerArgs.Add(arg);
                }
                else
                {
                    _switches.Add(name);
                }
            }
        }
    }
}
