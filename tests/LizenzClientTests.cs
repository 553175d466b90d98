/*
 * Checks how the license client turns failures into LizenzFehler. A refusing server must yield the
 * code server_fehler together with the user text that LizenzClient.Texte lists for that code. An
 * address where nothing listens must yield LizenzClient.FehlerNetz.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Talrolor.ERechnung.Programm;
using Xunit;

namespace Talrolor.ERechnung.Tests
{
    public class LizenzClientTests
    {
        private const string Rechner = "0000000000000000000000000000000000000000000000000000000000000000";

        [Fact]
        public void StandinLehntAbMitDemTextZumCode()
        {
            using (var server = new Standin("lizenzserver"))
            {
                var fehler = Assert.Throws<LizenzFehler>(() => new LizenzClient(server.Adresse).Aktivieren("ABCD-EFGH-JKLM-NPQR", Rechner));
                Assert.Equal("server_fehler", fehler.Code);
                Assert.Equal(LizenzClient.Texte["server_fehler"], fehler.Nutzertext);
            }
        }

        [Fact]
        public void OhneServerKeinNetz()
        {
            // Binding to port 0 lets the system choose a free port, and stopping the listener at
            // once leaves that port closed, so the request cannot connect.
            var frei = new TcpListener(IPAddress.Loopback, 0);
            frei.Start();
            int port = ((IPEndPoint)frei.LocalEndpoint).Port;
            frei.Stop();

            var fehler = Assert.Throws<LizenzFehler>(() => new LizenzClient(new Uri("http://127.0.0.1:" + port + "/")).CodeAnfordern("a@b.de", Rechner));
            Assert.Equal(LizenzClient.FehlerNetz, fehler.Code);
        }
    }
}
