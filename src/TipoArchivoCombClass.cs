/*
 * Pairs a TipoArchivo value with a combo box position and its display text, storing the three
 * values exactly as given.
 */
namespace Instalador_de_Certificados
{
    public class TipoArchivoCombClass
    {
        public TipoArchivo tipo;
        public int indice_combobox;
        public string texto_descrip;

        public TipoArchivoCombClass(TipoArchivo tipo_ini, int indice_combobox_ini, string texto_descrip_ini)
        {
            tipo = tipo_ini;
            indice_combobox = indice_combobox_ini;
            texto_descrip = texto_descrip_ini;
        }
    }
}
