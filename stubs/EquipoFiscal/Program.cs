// Stand-in for the fiscal device ("equipo"), so that Conectar and Descargar have a device to talk to.
// It is not the device: it answers only command 1 (test) and command 9210 (stored reports), serving
// the files of a folder as the device's stored reports, in name order. It listens on 127.0.0.1 only.
// Start: dotnet run --project stubs/EquipoFiscal -- <carpeta de reportes> [puerto, 1001 si falta]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Instalador_de_Certificados;

namespace EquipoFiscal
{
    public static class Program
    {
        private const int DATOS_EN_PAQ = 512;

        private static string[] reportes;
        private static int descargados;   // reports whose closing frame has arrived
        private static byte[] anunciado;  // the report whose packet 0 was sent, until its closing frame

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Uso: EquipoFiscal <carpeta de reportes> [puerto]");
                return 1;
            }
            reportes = Directory.GetFiles(args[0]);
            Array.Sort(reportes, StringComparer.Ordinal);
            int puerto = args.Length > 1 ? Convert.ToInt32(args[1]) : 1001;
            TcpListener listener = new TcpListener(IPAddress.Loopback, puerto);
            listener.Start();
            Console.WriteLine("Equipo en 127.0.0.1:" + puerto + ", " + reportes.Length + " reportes");
            while (true)
            {
                using (TcpClient conexion = listener.AcceptTcpClient())
                {
                    atender(conexion.GetStream());
                }
            }
        }

        // Each request runs from byte 2 to byte 4; several may come in one read, and the zero bytes
        // that follow a request are skipped on the way to the next 2.
        private static void atender(NetworkStream red)
        {
            List<byte> pendiente = new List<byte>();
            byte[] buffer = new byte[4096];
            int leidos;
            try
            {
                while ((leidos = red.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int k = 0; k < leidos; k++)
                        pendiente.Add(buffer[k]);
                    int fin;
                    while ((fin = pendiente.IndexOf(4)) >= 0)
                    {
                        byte[] trama = pendiente.GetRange(0, fin + 1).ToArray();
                        pendiente.RemoveRange(0, fin + 1);
                        int inicio = Array.IndexOf(trama, (byte)2);
                        if (inicio >= 0)
                            responder(red, trama, inicio + 2);
                    }
                }
            }
            catch (IOException)
            {
                Console.WriteLine("Conexión cerrada");
            }
        }

        private static void responder(NetworkStream red, byte[] trama, int i)
        {
            int equipo = FuncProtMelvalio.leer_int(trama, ref i, 2);
            int cmd = FuncProtMelvalio.leer_int(trama, ref i, 4);
            if (cmd == 1)
            {
                enviar(red, equipo, 1, new byte[0]);
                return;
            }
            if (cmd != 9210)
                return;
            int paquete = FuncProtMelvalio.leer_int(trama, ref i, 10);
            int j = 0;
            if (paquete == 0)
            {
                if (descargados >= reportes.Length)
                {
                    enviar(red, equipo, 60, new byte[0]);
                    return;
                }
                FileInfo archivo = new FileInfo(reportes[descargados]);
                anunciado = File.ReadAllBytes(archivo.FullName);
                byte[] cabecera = new byte[4 + 10 + 2 + 10 + 10 + 84 + 16];
                FuncProtMelvalio.agregar_numero_ascii(cabecera, ref j, 4, 9210);
                FuncProtMelvalio.agregar_numero_ascii(cabecera, ref j, 10, 0);
                FuncProtMelvalio.agregar_numero_ascii(cabecera, ref j, 2, 17);
                FuncProtMelvalio.agregar_numero_ascii(cabecera, ref j, 10, paquetes(anunciado));
                FuncProtMelvalio.agregar_numero_ascii(cabecera, ref j, 10, anunciado.Length);
                Array.Copy(Encoding.UTF8.GetBytes(archivo.Name.PadRight(84)), 0, cabecera, j, 84);
                j += 84;
                byte[] fecha = Encoding.ASCII.GetBytes(archivo.LastWriteTime.ToString("ddMMyyyy"));
                Array.Copy(fecha, 0, cabecera, j, 8);
                Array.Copy(fecha, 0, cabecera, j + 8, 8);
                enviar(red, equipo, 1, cabecera);
                Console.WriteLine("Reporte " + archivo.Name + ": " + anunciado.Length + " bytes");
            }
            else if (anunciado != null && paquete <= paquetes(anunciado))
            {
                byte[] datos = new byte[4 + 10 + DATOS_EN_PAQ];
                FuncProtMelvalio.agregar_numero_ascii(datos, ref j, 4, 9210);
                FuncProtMelvalio.agregar_numero_ascii(datos, ref j, 10, paquete);
                int desde = (paquete - 1) * DATOS_EN_PAQ;
                Array.Copy(anunciado, desde, datos, j, Math.Min(DATOS_EN_PAQ, anunciado.Length - desde));
                enviar(red, equipo, 1, datos);
            }
            else if (anunciado != null && paquete == paquetes(anunciado) + 1)
            {
                // The closing frame: the report counts as downloaded, and gets no reply.
                descargados++;
                anunciado = null;
            }
        }

        private static int paquetes(byte[] reporte)
        {
            return (reporte.Length + DATOS_EN_PAQ - 1) / DATOS_EN_PAQ;
        }

        // 7, 'N', device number, status, body, checksum of all the bytes before it, 4: in one write.
        private static void enviar(NetworkStream red, int equipo, int estado, byte[] cuerpo)
        {
            byte[] rta = new byte[8 + cuerpo.Length + 3];
            int i = 0;
            rta[i++] = 7;
            rta[i++] = (byte)'N';
            FuncProtMelvalio.agregar_numero_ascii(rta, ref i, 2, equipo);
            FuncProtMelvalio.agregar_numero_ascii(rta, ref i, 4, estado);
            Array.Copy(cuerpo, 0, rta, i, cuerpo.Length);
            i += cuerpo.Length;
            // The tail is still zero, so the sum covers just the bytes before the checksum.
            byte[] cksm = FuncProtMelvalio.calcular_cksm(rta);
            rta[i++] = cksm[0];
            rta[i++] = cksm[1];
            rta[i] = 4;
            red.Write(rta, 0, rta.Length);
        }
    }
}
