namespace TorvaLin.Shared
{
    /// <summary>
    /// Clase de USB con su letrero para la interfaz. El texto se arma al crear el modo (Text.T).
    /// </summary>
    public sealed record UsbMode(UsbKind Kind, string Label, string Name)
    {
        /// <summary>
        /// Modo de servicio real (EDL, DIAG, BROM, PRELOADER, DFU…). Fastboot, ADB y MTP no
        /// cuentan aquí.
        /// </summary>
        public bool IsServiceMode => UsbModes.IsService(Kind);
    }
}
