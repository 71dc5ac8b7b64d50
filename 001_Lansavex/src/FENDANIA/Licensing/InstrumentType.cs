/*
 * Lists every instrument kind with a fixed integer value from 0 to 20. Each member carries an
 * InstrumentInfo attribute holding a code string, a display name and a bool flag. Three members
 * add a fourth argument that links them to another member of this enum: MemMargin points to
 * MemTester, while BertEyeMask and BertPCIe point to Bert. Every value is written out explicitly.
 * Reordering the members therefore keeps each integer the same. Changing a number changes the
 * integer that any cast or stored value maps to.
 */
namespace FENDANIA.Licensing
{
    internal enum InstrumentType : int
    {
        [InstrumentInfo("QIS1200", "Frequency Counter", true)]
        Frequency = 0,
        [InstrumentInfo("QIS1500", "Digital Pattern Generator", true)]
        Generator = 1,
        [InstrumentInfo("QIS2300", "UART Tester", true)]
        Uart = 2,
        [InstrumentInfo("QIS3100", "Ethernet Basic Tester", true)]
        Ethernet = 3,
        [InstrumentInfo("QIS3108", "Ethernet Stress Tester", true)]
        EthernetStress = 4,
        [InstrumentInfo("QIS5100", "Memory Interconnect Tester", true)]
        MemTester = 5,
        /// <summary>
        /// The fourth attribute argument names MemTester as the related member. This is one of the
        /// few entries that links to another type.
        /// </summary>
        [InstrumentInfo("QIS5102", "DDR Margining Tester", false, InstrumentType.MemTester)]
        MemMargin = 6,
        [InstrumentInfo("QIS8100", "BER Tester (BERT)", true)]
        Bert = 7,
        /// <summary>
        /// This entry and BertPCIe below both link back to Bert through their fourth attribute
        /// argument.
        /// </summary>
        [InstrumentInfo("QIS8108", "Eye BERT with Mask", false, InstrumentType.Bert)]
        BertEyeMask = 8,
        [InstrumentInfo("QIS8201", "PCI Express BERT", false, InstrumentType.Bert)]
        BertPCIe = 9,
        [InstrumentInfo("QIS6100", "Fast SPI Flash IC Programmer", true)]
        SpiFlashProgrammer = 10,
        /// <summary>
        /// Several entries from here on pass false as the bool flag. The earlier ones mostly pass
        /// true. The meaning of the flag lives in InstrumentInfo, not here.
        /// </summary>
        [InstrumentInfo("QIS1100", "PinTouch", false)]
        PinTouch = 11,
        [InstrumentInfo("QIS1300", "ADC Measurement (Xilinx)", false)]
        SystemMonitor = 12,
        [InstrumentInfo("QIS2100", "I2C Tester", false)]
        I2C = 13,
        [InstrumentInfo("QIS2101", "High-Speed I2C / SMBus Tester", true)]
        I2cSmbus = 14,
        [InstrumentInfo("QIS2200", "SPI Tester", false)]
        Spi = 15,
        [InstrumentInfo("QIS5101", "DDR4 Connectivity Tester", false)]
        DDR4 = 16,
        [InstrumentInfo("QIS6200", "SVF Player", false)]
        SvfPlayer = 17,
        [InstrumentInfo("QIS7100", "RF Channel Tester", true)]
        RfTester = 18,
        [InstrumentInfo("QIP9100", "JTAG to System Bus Bridge", false)]
        SystemBusBridge = 19,
        [InstrumentInfo("QIT6100", "CPU/SoC SPI Flash IC Programmer", false)]
        SocSpiFlashProgrammer = 20,
    }
}
