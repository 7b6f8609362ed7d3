/*
 * Console host that prints each configured local repository, turns the command-line arguments into
 * a shared list of update requests, then builds and starts one update controller per "updateInfo"
 * entry. Each controller is pointed at its application's DLL and, when arguments were given, asks
 * the request list whether a found version was requested. Every UpdateEnd result is printed with
 * its entry's name. Enter stops all controllers before old log files are cleared.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using AltaRia.Configs;
using QuabeLor.Core.Updates;
using Updates.Common;
using Valnotra.Updater.Config;

namespace Example
{
    /// <summary>
    /// A host: reads both sections from App.config, runs one update controller per "conf" entry
    /// and takes the update requests, "ApplicationID=version", from the command line.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var repos = (LocalRepositoryUpdateConfigSection)ConfigurationManager.GetSection("localRepositories");
            foreach (LocalRepositoryUpdateConfig repo in repos.Repos)
            {
                Console.WriteLine(String.Format("repo {0}: DeployFolder={1}, Automatic={2}, DataBaseProvider={3}", repo.Name, repo.DeployFolder, repo.Automatic, repo.DataBaseProvider));
            }

            var pedidos = new PedidosEstablecimento();
            foreach (string arg in args)
            {
                string[] parts = arg.Split('=');
                pedidos.Pedidos.Add(new Update { AplicacaoID = parts[0], Versao = new Version(parts[1]) });
            }

            var controllers = new List<UpdateServicesUpdateController>();
            var updateInfo = (UpdateInfoConfigSection)ConfigurationManager.GetSection("updateInfo");
            foreach (UpdateInfoConfig conf in updateInfo.Configs)
            {
                var controller = new UpdateServicesUpdateController(conf.ApplicationID, conf.ApplicationName, false, conf.Url, conf.UpdateFolder);
                // With Folder "apps/b" and ApplicationName "B" the controller reads
                // "apps/b/B.dll".
                controller.OverrideAssemblyLocation(Path.Combine(conf.Folder, conf.ApplicationName + ".dll"));
                // With no arguments the controller keeps its own ExistePedido.
                if (args.Length > 0)
                {
                    // The lambda captures this iteration's conf, so each controller matches only
                    // its own ApplicationID, ignoring case, and needs an exact version match.
                    controller.ExistePedido = version => pedidos.Pedidos.Any(p =>
                        String.Equals(p.AplicacaoID, conf.ApplicationID, StringComparison.OrdinalIgnoreCase) && p.Versao == version);
                }
                controller.UpdateEnd += (success, message, version, logPath) =>
                    Console.WriteLine(String.Format("UpdateEnd {0}: success={1}, message={2}, version={3}, log={4}", conf.Name, success, message, version, logPath));
                controllers.Add(controller);
                controller.Start();
            }

            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            // Stop runs for every started controller before logs are pruned.
            controllers.ForEach(c => c.Stop());
            Utils.ClearOldFiles(Utils.LogsPath);
        }
    }
}
