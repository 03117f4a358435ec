/*
 * Starts the UAF feature and returns 1 if that fails. Otherwise it registers with ItaService one
 * instance of each type in the feature's assembly that has a CallHandlerAttribute method, waits
 * for Ctrl-C, removes those handlers, stops the feature and returns 0.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using FidoManager;
using Intel.Ita;
using Ita.Wamp.Attributes;
using log4net;
using log4net.Config;

namespace UafHost
{
    /// <summary>
    /// Does the host service's part: starts the feature, hands its call handlers to the agent and
    /// stops the feature on Ctrl-C.
    /// </summary>
    class Program
    {
        static int Main()
        {
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));

            var feature = new UafManager();
            if (!feature.Start())
            {
                return 1;
            }

            // Only public methods are looked at. Activator needs a public parameterless
            // constructor on each matching type, or it throws here.
            var handlers = typeof(UafManager).Assembly.GetTypes()
                .Where(t => t.GetMethods().Any(m => m.GetCustomAttribute<CallHandlerAttribute>() != null))
                .Select(Activator.CreateInstance)
                .ToList();
            handlers.ForEach(ItaService.AddCallHandlers);

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling keeps the process running, so the cleanup after Wait still happens.
                e.Cancel = true;
                stop.Set();
            };
            Console.WriteLine("FIDO UAF feature started; Ctrl-C stops it.");
            stop.Wait();

            handlers.ForEach(ItaService.RemoveCallHandlers);
            feature.Stop();
            return 0;
        }
    }
}
