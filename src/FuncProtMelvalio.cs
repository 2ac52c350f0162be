/*
 * Reads and writes the fields of a byte-level protocol. Readers take a buffer and a shared ref
 * position, return one field and advance the position by that field's width. Writers put
 * zero-padded ASCII numbers into an outgoing buffer. calcular_cksm turns the byte sum of a segment
 * into a two-byte check value.
 */
using System;
using System.Text;

namespace Instalador_de_Certificados
{
    public static class FuncProtMelvalio
    {
        /// <summary>
        /// Advances by the byte count, not the decoded character count; if the range passes the end
        /// of the buffer, it throws without advancing.
        /// </summary>
        public static string leer_string(byte[] bBuffEnvio, ref int posicion, int cant_caracteres)
        {                        
            string res;
            res = Encoding.UTF8.GetString(bBuffEnvio, posicion, cant_caracteres);
            posicion = posicion + cant_caracteres;
            return res;            
        }

        public static char leer_char(byte[] bBuffEnvio, ref int posicion)
        {
            char res;
            res = Convert.ToChar(bBuffEnvio[posicion]);
            posicion = posicion + 1;
            return res;
        }

        /// <summary>
        /// Parses a fixed-width ASCII decimal field. On any failure (short buffer, non-digits,
        /// overflow) it returns 0 and still advances posicion past the field, so the later fields
        /// of the same record are read from their own offsets.
        /// </summary>
        public static int leer_int(byte[] bBuffRecep, ref int posicion, int cant_caracteres)
        {
            byte[] bBuffConv = new byte[cant_caracteres];
            try
            {
                Array.Copy(bBuffRecep, posicion, bBuffConv, 0, bBuffConv.Length);
                string sNum;
                int res;
                sNum = Encoding.UTF8.GetString(bBuffConv);
                // Leading zeros and surrounding whitespace are accepted, so " 012" gives 12.
                res = Convert.ToInt32(sNum);
                posicion = posicion + cant_caracteres;
                return res;
            }
            catch
            {
                posicion = posicion + cant_caracteres;
                return 0;
            }
            
        }

        //Calcula el checksum de un segmento de datos.
        public static byte[] calcular_cksm(byte[] datos)
        {
            int iRes = 0;
            byte[] cksm = new byte[2];
            byte cksmChar;

            for (int i = 0; i < datos.Length; i++)
            {
                iRes += datos[i];
            }

            // Only the low 8 bits of the sum count, and each nibble is added to '0', so nibbles 10
            // to 15 become ':' to '?'. Example: a sum of 0x1AB keeps 0xAB and gives ':' ';'; an
            // empty segment gives "00".
            cksmChar = Convert.ToByte(iRes & 0xFF);
            cksm[0] = Convert.ToByte(((cksmChar & 0xF0 ) >> 4 ) + 0x30 );
            cksm[1] = Convert.ToByte((cksmChar & 0x0F ) + 0x30 );

            return cksm;
        }

        public static void agregar_numero_ascii(byte[] bBuffACompletar, ref int iIndiceACompletar, int iLenDeNum, int iNumero)
        {
            try
            {
                byte[] bNumero;
                String sNumero;                
                sNumero = iNumero.ToString();                
                // PadLeft never shortens, so a number with more digits than iLenDeNum has only its
                // leftmost digits copied: 12345 with width 3 writes "123".
                bNumero = Encoding.ASCII.GetBytes(sNumero.PadLeft(iLenDeNum, '0'));
                Array.Copy(bNumero, 0, bBuffACompletar, iIndiceACompletar, iLenDeNum);
                iIndiceACompletar += iLenDeNum;
            }
            catch
            {
                // A copy failure, such as a target buffer too short, surfaces as this exception
                // and leaves the index unchanged.
                throw new ArgumentException("Error en armado de Buffer", "BufErr");
            }
        }

        /// <summary>
        /// Uses the same encoding as agregar_numero_ascii, but does not advance the index or wrap
        /// errors, so the caller must step past the field.
        /// </summary>
        public static void agregar_byte(byte[] bBuffACompletar, int iIndiceACompletar, int iLenDeNum, int iNumero)
        {
                byte[] bNumero;
                String sNumero;
                sNumero = iNumero.ToString();
                bNumero = Encoding.ASCII.GetBytes(sNumero.PadLeft(iLenDeNum, '0'));
                Array.Copy(bNumero, 0, bBuffACompletar, iIndiceACompletar, iLenDeNum);
        }
}
}
