/*
 * Drives AsynchronousClient against a TcpListener on loopback that plays the device. Each test
 * binds port 0 so the system picks a free port, which is then read back from LocalEndpoint. The
 * tests cover a frame sent and a reply received byte for byte, Receive and Send returning when the
 * peer closes or resets mid-exchange, and StartClient returning false rather than throwing on a
 * refused port or an unparseable address. Where a client call could block, it runs on a task and
 * is raced against a five-second delay, so a hang fails the assertion instead of stalling the run.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Instalador_de_Certificados.Tests
{
    public class AsynchronousClientTests
    {
        [Fact]
        public async Task envia_una_trama_y_recibe_la_respuesta_hasta_el_4_con_sus_bytes_intactos()
        {
            TcpListener equipo = new TcpListener(IPAddress.Loopback, 0);
            equipo.Start();
            try
            {
                AsynchronousClient cliente = new AsynchronousClient();
                Assert.True(cliente.StartClient(((IPEndPoint)equipo.LocalEndpoint).Port, "127.0.0.1"));
                using (Socket conexion = equipo.AcceptSocket())
                {
                    conexion.ReceiveTimeout = 5000;
                    // A request framed from 2 to 4, with device 01 and command 0001 right after
                    // the 'N', which is the layout the device side reads; the loop below keeps
                    // reading until all 11 bytes arrive, since one Receive may return fewer.
                    byte[] trama = { 2, (byte)'N', (byte)'0', (byte)'1', (byte)'0', (byte)'0', (byte)'0', (byte)'1', (byte)'0', (byte)'1', 4 };
                    cliente.Send(cliente.client, trama);
                    byte[] leido = new byte[trama.Length];
                    int total = 0;
                    while (total < leido.Length)
                        total += conexion.Receive(leido, total, leido.Length - total, SocketFlags.None);
                    Assert.Equal(trama, leido);

                    // The reply runs from 7 to 4 and carries two body bytes above 0x7F, so the
                    // comparison shows that Receive returns them unchanged, through the closing 4.
                    byte[] respuesta = { 7, (byte)'N', (byte)'0', (byte)'1', (byte)'0', (byte)'0', (byte)'0', (byte)'1', 0xC3, 0xB3, (byte)'0', (byte)'2', 4 };
                    conexion.Send(respuesta);
                    // Receive has no timeout of its own, so a reply it misses would hang the test.
                    Task<byte[]> recibido = Task.Run(() => cliente.Receive(cliente.client));
                    Assert.Same(recibido, await Task.WhenAny(recibido, Task.Delay(5000)));
                    Assert.Equal(respuesta, await recibido);
                }
                cliente.cerrar_socket();
            }
            finally
            {
                equipo.Stop();
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task Receive_da_un_arreglo_vacio_si_el_equipo_cierra_o_corta_antes_del_4(bool cortar)
        {
            TcpListener equipo = new TcpListener(IPAddress.Loopback, 0);
            equipo.Start();
            try
            {
                AsynchronousClient cliente = new AsynchronousClient();
                Assert.True(cliente.StartClient(((IPEndPoint)equipo.LocalEndpoint).Port, "127.0.0.1"));
                Socket conexion = equipo.AcceptSocket();
                // Receive starts before any bytes arrive and then gets a frame cut after the
                // device number, so it is waiting mid-frame when the close comes 300 ms later;
                // with cortar false the close is orderly, and with true it is a reset.
                Task<byte[]> recibido = Task.Run(() => cliente.Receive(cliente.client));
                conexion.Send(new byte[] { 7, (byte)'N', (byte)'0', (byte)'1' });
                await Task.Delay(300);
                // A linger of 0 makes Close send a reset instead of an orderly close.
                if (cortar)
                    conexion.LingerState = new LingerOption(true, 0);
                conexion.Close();

                Assert.Same(recibido, await Task.WhenAny(recibido, Task.Delay(5000)));
                Assert.Empty(await recibido);
            }
            finally
            {
                equipo.Stop();
            }
        }

        [Fact]
        public async Task Send_vuelve_si_el_equipo_corta_la_conexion_durante_el_envio()
        {
            TcpListener equipo = new TcpListener(IPAddress.Loopback, 0);
            equipo.Start();
            try
            {
                AsynchronousClient cliente = new AsynchronousClient();
                Assert.True(cliente.StartClient(((IPEndPoint)equipo.LocalEndpoint).Port, "127.0.0.1"));
                Socket conexion = equipo.AcceptSocket();
                // The device reads nothing, so a send this large is still pending when it resets.
                Task enviado = Task.Run(() => cliente.Send(cliente.client, new byte[64 * 1024 * 1024]));
                await Task.Delay(300);
                conexion.LingerState = new LingerOption(true, 0);
                conexion.Close();

                // The test asserts only that Send returns within five seconds, not what it
                // reports.
                Assert.Same(enviado, await Task.WhenAny(enviado, Task.Delay(5000)));
            }
            finally
            {
                equipo.Stop();
            }
        }

        [Fact]
        public void StartClient_a_un_puerto_donde_nadie_escucha_da_false()
        {
            // A port the system has just handed out and closed again, so no listener holds it and
            // the connect is refused.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();

            Assert.False(new AsynchronousClient().StartClient(puerto, "127.0.0.1"));
        }

        [Fact]
        public void StartClient_con_una_ip_que_no_se_entiende_da_false()
        {
            Assert.False(new AsynchronousClient().StartClient(1001, "no es una ip"));
        }
    }
}
