namespace Obrinex.SGS
{
    /// <summary>
    /// Spectrometer products: the USB product ids of the spectrometer generations, and the spectrometer
    /// models (wavelength ranges) of the ApoIdent and Finder X devices.
    /// </summary>
    public enum SpectrometerType : uint
    {
        // FTDI (VendorId.FTDI) product ids
        SGS15           = ProductId.SGS1900_GROUP,
        SGS15NoADC      = ProductId.SGS1900B,
        SGS15WithoutADC = ProductId.SGS1900C,

        // Obrinex (VendorId.OBRINEX) product ids
        SGSNT15         = ProductId.INNO_NIR,
        CAL20V1         = ProductId.CALIBRATION_DEVICE,
        SGSNT20         = ProductId.ES20_OEM,
        ES22V1Old       = ProductId.ES22_SENSOR_FINDER2,
        ES22V1          = ProductId.ES22_SENSOR_APOIDENT_2_1,

        // ApoIdent models
        ApoIdent315     = 0,  // index of the model = finder position (DeviceNt1_6.Positions)
        ApoIdent400_2,
        ApoIdent800_2,
        ApoIdent1600_2,
        ApoIdent2600_600,
        ApoIdent2600,

        // Finder X models
        FinderX315      = 0,  // index of the model = finder position (DeviceNt1_6.Positions)
        FinderX400,
        FinderX800,
        FinderX1000,
        FinderX1550,
        FinderX1900,
        FinderXTelecom,
        FinderXG640,
        FinderX300,
        FinderX180,
        FinderX350
    }
}
