/*
 * Decodes a fixed-layout 177-byte status record into typed fields and renders them as Spanish
 * display text. The byte-array constructor passes one shared offset through FuncProtMelvalio's
 * readers in a fixed order, and each reader advances it by its field width, so the order and
 * widths of those calls define the record format. The parameterless constructor fills placeholder
 * values without reading any record. The getStr methods only format stored values, and getStrAll
 * joins most of them into one newline-separated report.
 */
using System;

namespace Instalador_de_Certificados
{
    public class DatosFiscales
    {
        private bool bIsCertif;
        private string sNumeroSerie;
        /// <summary>
        /// Raw status bytes for the three certificates, kept as characters and returned unchanged
        /// by their getters.
        /// </summary>
        private System.Char cEstCertRoot;
        private System.Char cEstCertInterm;
        private System.Char cEstCertEquip;
        private bool bIsFiscalizado;
        private string sRazonSocial;
        private string sCuit;
        private string sNumPdv;
        private bool isDocOpen;
        private bool isClosed;
        /// <summary>
        /// Counters parsed from fixed-width ASCII decimal fields; each holds 0 when its field is
        /// past the end of the buffer or does not parse.
        /// </summary>
        private int iZRest;
        private int iUltNumTF;
        private int iUltNumTNC;
        private int iUltNumZ;
        private int iCantTF;
        private int iCantTNC;
        private int iCantCancelTF;
        private int iCantCancelTNC;
        private int iCantReset;
        private int iCantDescCTD;
        private int iCantBajas;
        private int iCantAltas;
        private int iCantAltasResta;
        private int iDocRest;
        private int iDocOcup;


        /// <summary>
        /// The certificate states default to 'N', the byte the record uses for a negative state,
        /// and every counter defaults to 0.
        /// </summary>
        public DatosFiscales() {
            bIsCertif = false;
            sNumeroSerie = "Sin Numero";
            cEstCertRoot = 'N';
            cEstCertInterm = 'N';
            cEstCertEquip = 'N';
            bIsFiscalizado = false;
            sRazonSocial = "Vacío";
            sCuit = "Vacío";
            sNumPdv = "Vacío";
            isDocOpen = false;
            isClosed = false;
            iZRest = 0;
            iUltNumTF = 0;
            iUltNumTNC = 0;
            iUltNumZ = 0;
            iCantTF = 0;
            iCantTNC = 0;
            iCantCancelTF = 0;
            iCantCancelTNC = 0;
            iCantReset = 0;
            iCantDescCTD = 0;
            iCantBajas = 0;
            iCantAltas = 0;
            iCantAltasResta = 0;
            iDocRest = 0;
            iDocOcup = 0;
        }

        /// <summary>
        /// Throws if rawData is null or shorter than 88 bytes, because the character and text
        /// readers for offsets 0 to 87 do not catch range errors. The 15 integer fields cover
        /// offsets 88 to 176, and any of them that runs past the end of a shorter buffer reads as 0
        /// instead of throwing.
        /// </summary>
        public DatosFiscales(byte[] rawData)
        {
            int index = 0;

            // Any byte other than 'N' counts as certified, so a space or digit here also reads as
            // true.
            bIsCertif = !(FuncProtMelvalio.leer_char(rawData, ref index) == 'N'); //Estado de Certificación
            // Offsets 1 to 16, decoded as UTF-8 without trimming, so any padding bytes stay in the
            // string.
            sNumeroSerie = FuncProtMelvalio.leer_string(rawData, ref index, 16); //Número de Serie
            // Offsets 17, 18 and 19 hold the three certificate states, one byte each.
            cEstCertRoot = FuncProtMelvalio.leer_char(rawData, ref index); //Estado Certificacion
            cEstCertInterm = FuncProtMelvalio.leer_char(rawData, ref index); //Estado Certificacion
            cEstCertEquip = FuncProtMelvalio.leer_char(rawData, ref index); //Estado Certificacion
            bIsFiscalizado = !(FuncProtMelvalio.leer_char(rawData, ref index) == 'N'); //Estado de Fiscalización
            // Razón social, CUIT and point of sale occupy offsets 21 to 60, 61 to 80 and 81 to 85,
            // each kept untrimmed.
            sRazonSocial = FuncProtMelvalio.leer_string(rawData, ref index, 40); //Razón Social
            sCuit = FuncProtMelvalio.leer_string(rawData, ref index, 20); //CUIT
            sNumPdv = FuncProtMelvalio.leer_string(rawData, ref index, 5);
            // This flag uses '0' as its false value, unlike its neighbours, which test for 'N';
            // any other byte at offset 86 means a document is open.
            isDocOpen = !(FuncProtMelvalio.leer_char(rawData, ref index) == '0');
            isClosed = !(FuncProtMelvalio.leer_char(rawData, ref index) == 'N');
            // Integer fields that fail to parse read as 0 and are still skipped, so the later
            // fields keep their offsets.
            iZRest = FuncProtMelvalio.leer_int(rawData, ref index, 5);
            // Example: the eight bytes "00001234" at offsets 93 to 100 give 1234.
            iUltNumTF = FuncProtMelvalio.leer_int(rawData, ref index, 8);
            iUltNumTNC = FuncProtMelvalio.leer_int(rawData, ref index, 8);
            iUltNumZ = FuncProtMelvalio.leer_int(rawData, ref index, 5);
            iCantTF = FuncProtMelvalio.leer_int(rawData, ref index, 8);
            iCantTNC = FuncProtMelvalio.leer_int(rawData, ref index, 8);
            iCantCancelTF = FuncProtMelvalio.leer_int(rawData, ref index, 8);
            iCantCancelTNC = FuncProtMelvalio.leer_int(rawData, ref index, 8);
            iCantReset = FuncProtMelvalio.leer_int(rawData, ref index, 5);
            iCantDescCTD = FuncProtMelvalio.leer_int(rawData, ref index, 4);
            // Bajas, altas and remaining altas are two-digit fields, so each reads at most 99.
            iCantBajas = FuncProtMelvalio.leer_int(rawData, ref index, 2);
            iCantAltas = FuncProtMelvalio.leer_int(rawData, ref index, 2);
            iCantAltasResta = FuncProtMelvalio.leer_int(rawData, ref index, 2);
            iDocRest = FuncProtMelvalio.leer_int(rawData, ref index, 8);
            // Offsets 169 to 176 end the 177-byte record; any bytes after them are ignored.
            iDocOcup = FuncProtMelvalio.leer_int(rawData, ref index, 8);
        }

        /// <summary>
        /// Maps the certification flag to display text; the other flag getters follow the same
        /// pattern.
        /// </summary>
        public string getStrCertif()
        {
            string sCertif = "Sin Certificar";
            if (bIsCertif) { sCertif = "Certificada"; }
            return sCertif;
        }
        
        public string getStrSN() { return sNumeroSerie; }
        
        /// <summary>
        /// Convert.ToString on a char gives a one-character string holding the raw status byte.
        /// </summary>
        public string getStrCertRoot() { return (Convert.ToString(cEstCertRoot)); }

        public string getStrCertInterm() { return (Convert.ToString(cEstCertInterm)); }

        public string getStrCertEquip() { return (Convert.ToString(cEstCertEquip)); }

        public string getStrFiscaliz()
        {
            string sFiscaliz = "Sin Fiscalizar";
            if (bIsFiscalizado) { sFiscaliz = "Fiscalizado"; }
            return sFiscaliz;
        }
        
        public string getStrRazonSocial() { return sRazonSocial; }
        
        public string getStrCuit() { return sCuit; }
        
        public string getStrNumPDV() { return sNumPdv; }

        public string getStrDocOpen()
        {
            string sDocOpen = "Sin Documento Abierto";
            if (isDocOpen) { sDocOpen = "Documento Abierto"; }
            return sDocOpen;
        }

        public string getStrClosed()
        {
            string sMFclosed = "MF Desbloqueada";
            if (isClosed) { sMFclosed = "MF Bloqueada"; }
            return sMFclosed;
        }

        /// <summary>
        /// Counter getters return the stored value in decimal, so a field that failed to parse
        /// shows "0".
        /// </summary>
        public string getStrZRest() { return Convert.ToString(iZRest); }
        
        public string getStrUltNumTF() { return Convert.ToString(iUltNumTF); }

        public string getStrUltNumTNC() { return Convert.ToString(iUltNumTNC); }

        public string getStrUltNumZ() { return Convert.ToString(iUltNumZ); }

        public string getStrCantTF() { return Convert.ToString(iCantTF); }

        public string getStrCantTNC() { return Convert.ToString(iCantTNC); }

        public string getStrCantCancelTF() { return Convert.ToString(iCantCancelTF); }

        public string getStrCantCancelTNC() { return Convert.ToString(iCantCancelTNC); }
        
        public string getStrCantReset() { return Convert.ToString(iCantReset); }

        public string getStrCantDescCTD() { return Convert.ToString(iCantDescCTD); }

        public string getStrCantBajas() { return Convert.ToString(iCantBajas); }

        public string getStrCantAltas() { return Convert.ToString(iCantAltas); }

        public string getStrCantAltasResta() { return Convert.ToString(iCantAltasResta); }
        public string getStrDocRest() { return Convert.ToString(iDocRest); }

        public string getStrDocOcup() { return Convert.ToString(iDocOcup); }

        /// <summary>
        /// Builds one line per value in record order, each ending in "\n", without the
        /// fiscalization state.
        /// </summary>
        public string getStrAll() 
        {
            string strALL = "";
            strALL = strALL + "Estado de certificación: " + getStrCertif() + "\n";
            strALL = strALL + "Numero de serie: " + getStrSN() + "\n";
            strALL = strALL + "Certificado Raíz: " + getStrCertRoot() + "\n";
            strALL = strALL + "Certificado Intermedio: " + getStrCertInterm() + "\n";
            strALL = strALL + "Certificado de Equipo: " + getStrCertEquip() + "\n";
            strALL = strALL + "Razón Social: " + getStrRazonSocial() + "\n";
            strALL = strALL + "CUIT: " + getStrCuit() + "\n";
            strALL = strALL + "Número de Punto de Venta: " + getStrNumPDV() + "\n";
            strALL = strALL + "Estado de Documento: " + getStrDocOpen() + "\n";
            strALL = strALL + "Estado de MF: " + getStrClosed() + "\n";
            strALL = strALL + "Cierres diarios restantes: " + getStrZRest() + "\n";
            strALL = strALL + "Último numer TF: " + getStrUltNumTF() + "\n";
            strALL = strALL + "Último numer TNC: " + getStrUltNumTNC() + "\n";
            strALL = strALL + "Último numer Cierre Diario: " + getStrUltNumZ() + "\n";
            strALL = strALL + "Cantidad de TF : " + getStrCantTF() + "\n";
            strALL = strALL + "Cantidad de TNC: " + getStrCantTNC() + "\n";
            strALL = strALL + "Cantidad de TF Cancelados: " + getStrCantCancelTF() + "\n";
            strALL = strALL + "Cantidad de TNC Cancelados: " + getStrCantCancelTNC() + "\n";
            strALL = strALL + "Cantidad de bloqueos: " + getStrCantReset() + "\n";
            strALL = strALL + "Cantidad Descargas de CTD Restantes: " + getStrCantDescCTD() + "\n";
            strALL = strALL + "Cantidad de bajas: " + getStrCantBajas() + "\n";
            strALL = strALL + "Cantidad de altas: " + getStrCantAltas() + "\n";
            strALL = strALL + "Cantidad de altas restantes : " + getStrCantAltasResta() + "\n";
            strALL = strALL + "CTD Doc. Patrones Restantes : " + getStrDocRest() + "\n";
            strALL = strALL + "CTD Doc. Patrones Utilizados: " + getStrDocOcup() + "\n";
            return (strALL);
        }
    }
}
