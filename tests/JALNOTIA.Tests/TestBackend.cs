using System;
using System.Net;
using System.Net.Sockets;
using JALNOTIA.Backend;

namespace JALNOTIA.Tests
{
    /// <summary>
    /// The account/auth server stand-in started in-process on a free port, with the add-in pointed
    /// at it through JALNOTIA_BACKEND_URL; signed out (session and licence cache cleared) on both ends.
    /// </summary>
    internal sealed class TestBackend : IDisposable
    {
        private const string Variable = "JALNOTIA_BACKEND_URL";
        private readonly string previous = Environment.GetEnvironmentVariable(Variable);

        internal TestBackend()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Server = new BackendServer(port);
            Server.Start();
            Environment.SetEnvironmentVariable(Variable, Server.Url);
            JalnotiaAccountService.SignOut();
        }

        internal BackendServer Server { get; }

        public void Dispose()
        {
            JalnotiaAccountService.SignOut();
            Server.Dispose();
            Environment.SetEnvironmentVariable(Variable, previous);
        }
    }
}
