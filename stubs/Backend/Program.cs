// Stand-in for the provisioning backend: serves PROVISIONING_BACKEND_URL until Ctrl-C.
using System;
using System.Threading;

namespace Backend
{
    class Program
    {
        static void Main()
        {
            string url = Environment.GetEnvironmentVariable("PROVISIONING_BACKEND_URL") ?? "http://127.0.0.1:8778";
            var backend = new ProvisioningBackend(url);
            backend.Start();
            Console.WriteLine("Provisioning backend stand-in on " + url);
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.Wait();
            backend.Stop();
        }
    }
}
