namespace Instalador_de_Certificados
{
    /// <summary>
    /// These numbers are protocol values; keep them fixed when adding members.
    /// </summary>
    public enum TipoArchivo
    {
        CSR = 1,
        CRT_EQUIPO = 2,
        CAF = 3,
        SAF = 4,
        SBF = 5,
        REPORTE_RES_TOT_Z = 6, //fiscal Res. Tot. por cierre Z
        REPORTE_RES_TOT_DATE = 7, //fiscal Res. Tot. por fecha
        REPORTE_CTD_DATE = 8, //fiscal Carga de TD por fecha
        CERTIFICADO_ROOT = 9,
        CERTIFICADO_INTERMEDIO = 10,
        CERTIFICADO_ROOT_TIVA = 11,
        REPORTE_RES_TOT_Z_SEC = 12, //reg. Res. Tot. por cierre Z
        REPORTE_RES_TOT_DATE_SEC = 13, //reg Res. Tot. por fecha
        REPORTE_CTD_DATE_SEC = 14, //reg Carga de TD por fecha
        REPORTE_CTD_Z = 15, //fiscal Carga de TD por cierre Z
        REPORTE_CTD_Z_SEC = 16, //reg Carga de TD por cierre Z
        REPORTE_ALMACENADO = 17, // reporte almacenado (todos)
        /// <summary>
        /// Limited to the fast reports, which fit in 128k of storage.
        /// </summary>
        REPORTE_ALMACENADO_FAST = 18, // reporte almacenado (solo los rápidos, 128k de almacenamiento)
    }
}
