/*
 * Checks that DatosFiscales parses a fixed-width ASCII record and that getStrAll renders each
 * field as a labelled line ending in \n.
 */
using System.Text;
using Xunit;

namespace Instalador_de_Certificados.Tests
{
    public class DatosFiscalesTests
    {
        [Fact]
        public void getStrAll_muestra_los_campos_de_un_registro_de_177_bytes()
        {
            // The field widths add up to 177; the asserts show that numeric fields lose their
            // leading zeros (00077 shows as 77) while text fields such as the 40-character name
            // keep their padding.
            string registro = "S" + "SN00000000000123" + "SSN" + "S"
                + "Comercio del Sur SA".PadRight(40) + "30-12345678-9".PadRight(20) + "00004" + "0" + "N"
                + "00150" + "00000321" + "00000012" + "00077" + "00000300" + "00000010" + "00000002" + "00000001"
                + "00003" + "0005" + "01" + "02" + "03" + "00000400" + "12345678";
            byte[] datos = Encoding.ASCII.GetBytes(registro);
            Assert.Equal(177, datos.Length);

            string texto = new DatosFiscales(datos).getStrAll();

            Assert.Contains("Numero de serie: SN00000000000123\n", texto);
            Assert.Contains("Razón Social: " + "Comercio del Sur SA".PadRight(40) + "\n", texto);
            Assert.Contains("Último numer Cierre Diario: 77\n", texto);
            Assert.Contains("CTD Doc. Patrones Utilizados: 12345678\n", texto);
        }
    }
}
