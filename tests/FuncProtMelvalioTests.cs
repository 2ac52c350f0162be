/*
 * Tests the three helpers that build and read fixed-width decimal fields in device frames and
 * compute their two-byte checksum.
 */
using System.Text;
using Xunit;

namespace Instalador_de_Certificados.Tests
{
    public class FuncProtMelvalioTests
    {
        [Fact]
        public void agregar_numero_ascii_escribe_el_campo_con_ceros_y_avanza_el_indice()
        {
            byte[] buffer = new byte[6];
            int indice = 1;

            // Width 4 at index 1 fills bytes 1 to 4 with 0042, leaves bytes 0 and 5 as they were,
            // and moves the index to 5.
            FuncProtMelvalio.agregar_numero_ascii(buffer, ref indice, 4, 42);

            Assert.Equal(new byte[] { 0, (byte)'0', (byte)'0', (byte)'4', (byte)'2', 0 }, buffer);
            Assert.Equal(5, indice);
        }

        [Fact]
        public void leer_int_lee_el_campo_y_un_campo_sin_digitos_da_0_y_lo_salta()
        {
            byte[] buffer = Encoding.ASCII.GetBytes("0042AB120007");
            int indice = 0;

            Assert.Equal(42, FuncProtMelvalio.leer_int(buffer, ref indice, 4));
            Assert.Equal(4, indice);

            // The AB12 field holds non-digits, so it gives 0 but still advances the index by 4,
            // and the next read lands on 0007.
            Assert.Equal(0, FuncProtMelvalio.leer_int(buffer, ref indice, 4));
            Assert.Equal(7, FuncProtMelvalio.leer_int(buffer, ref indice, 4));
        }

        [Fact]
        public void calcular_cksm_da_los_dos_nibbles_del_byte_bajo_mas_0x30()
        {
            // 0x41 + 0xC2 + 0xC7 = 0x1CA, of which 0xCA is kept.
            byte[] cksm = FuncProtMelvalio.calcular_cksm(new byte[] { 0x41, 0xC2, 0xC7 });

            // 0xCA splits into the nibbles 0xC and 0xA; adding 0x30 to each gives 0x3C '<' and
            // 0x3A ':'.
            Assert.Equal(new byte[] { (byte)'<', (byte)':' }, cksm);
        }
    }
}
