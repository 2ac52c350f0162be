/*
 * Holds a command reply as its data bytes, command number and error code, and turns the code into
 * display text. Code 1 is the only success value, so the parameterless constructor's 0 counts as
 * an error.
 */
using System;
using System.Text;

namespace Instalador_de_Certificados
{
    public class RtaCmd
    {
        public byte[] datos;
        public int iNumCmd;
        public int iError;

        public RtaCmd()
        {
            datos = new byte[0];
            iNumCmd = 0;
            iError = 0;
        }

        public RtaCmd(byte[] datos_ini, int iNumCmd_ini, int iError_ini)
        {
            datos = datos_ini;
            iNumCmd = iNumCmd_ini;
            iError = iError_ini;
        }
        
        public bool isErr()
        {
            return !(this.iError == 1);
        }

        public string string_err()
        {
            String sRes = "";
            switch (iError)
            {
                case 1:
                    sRes += "OK";
                    break;
                case 20:
                    sRes += "No se pudo cambiar parámetro, revisar estado y parámetros";
                    break;
                case 81:
                    sRes += "Error N° ";
                    // Code 81 expects datos to start with a four-byte error number followed by the
                    // description; fewer than four bytes makes GetString throw.
                    sRes += System.Text.Encoding.UTF8.GetString(datos, 0, 4);
                    sRes += " Descripción: ";
                    sRes += System.Text.Encoding.UTF8.GetString(datos, 4, datos.Length - 4);
                    break;
                default:
                    sRes += "Error N° " + this.iError;
                    break;
                    
            }
            return (sRes);
        }
    }
}
