/*
 * Checks how RtaCmd, built from the reply data, the command and the status code, tells errors from
 * success and words its error message.
 */
using System.Text;
using Xunit;

namespace Instalador_de_Certificados.Tests
{
    public class RtaCmdTests
    {
        [Fact]
        public void isErr_solo_el_codigo_1_no_es_error()
        {
            Assert.False(new RtaCmd(new byte[0], 1, 1).isErr());
            Assert.True(new RtaCmd(new byte[0], 1, 60).isErr());
        }

        [Fact]
        public void string_err_81_da_el_numero_y_la_descripcion_de_los_datos()
        {
            // For code 81 the first four characters of the data are taken as the error number and
            // the rest as its description.
            RtaCmd rta = new RtaCmd(Encoding.UTF8.GetBytes("0123Papel agotado"), 1526, 81);

            Assert.Equal("Error N° 0123 Descripción: Papel agotado", rta.string_err());
        }

        [Fact]
        public void string_err_de_un_codigo_sin_texto_da_su_numero()
        {
            Assert.Equal("Error N° 55", new RtaCmd(new byte[0], 1526, 55).string_err());
        }
    }
}
