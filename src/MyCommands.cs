using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Instalador_de_Certificados
{
    /// <summary>
    /// One packet of a multi-packet message; iLongBytes is the whole message and iLongPaq only this
    /// packet.
    /// </summary>
    public struct mensaje
    {
        public int iNumPaqAct; //Número de paquete, empieza en 1!
        public int iTipo; //Tipo de mensaje
        public int iLongBytes; //Cantidad de bytes totales
        public int iLongPaq; //Cantidad de bytes del paquete
        public byte[] datos; //Datos del paquete
    };

    /// <summary>
    /// Range for a report request, given either as text bounds or as dates.
    /// </summary>
    public struct represtot
    {
        public int tipo_pedido;
        public String desde;
        public String hasta;
        public DateTime date_desde;
        public DateTime date_hasta;
    };
}
