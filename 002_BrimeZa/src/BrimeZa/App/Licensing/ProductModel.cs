/*
 * Declares licensing types: a validator contract with three Validate overloads of decreasing
 * detail, a Tier enum, and a ProductModel enum whose members each carry a ProductInfo attribute
 * holding a code, a display name, a flag and, for three members, another ProductModel member.
 */
using System;
using com.garravan.Client.Licensing;

namespace App.Licensing {
    interface ILicenseValidator {
        /// <summary>
        /// The fullest overload takes required major and minor numbers, a product code and a
        /// product version, and returns a bool with explanatory text in message.
        /// </summary>
        bool Validate (License license, int requiredMajor, int requiredMinor, string productCode, string productVersion, out string message);
        bool Validate (License license, out string message);
        bool Validate (License license);
    }
    /// <summary>
    /// Tier values are not contiguous: Basic is 0, Standard 1 and Full 10, so casting any number
    /// from 2 to 9 yields no named member.
    /// </summary>
    enum Tier { Basic, Standard = 1, Full = 10, }
}

namespace App.Licensing {
    using System.ComponentModel;

    /// <summary>
    /// Members take implicit values 0 through 20 in declaration order, so inserting or reordering
    /// members changes their numbers, while each attribute's code string stays fixed.
    /// </summary>
    enum ProductModel {
        [ProductInfo("QIS1200", "Frequency Counter", true)] Frequency,
        [ProductInfo("QIS1500", "Digital Pattern Generator", true)] Generator,
        [ProductInfo("QIS2300", "UART Tester", true)] Uart,
        [ProductInfo("QIS3100", "Ethernet Basic Tester", true)] Ethernet,
        [ProductInfo("QIS3108", "Ethernet Stress Tester", true)] EthernetStress,
        [ProductInfo("QIS5100", "Memory Interconnect Tester", true)] MemTester,
        /// <summary>
        /// MemMargin, BertEyeMask and BertPCIe pass a fourth argument naming an earlier member, and
        /// each of them has false as its third argument.
        /// </summary>
        [ProductInfo("QIS5102", "DDR Margining Tester", false, ProductModel.MemTester)] MemMargin,
        [ProductInfo("QIS8100", "BER Tester (BERT)", true)] Bert,
        [ProductInfo("QIS8108", "Eye BERT with Mask", false, ProductModel.Bert)] BertEyeMask,
        [ProductInfo("QIS8201", "PCI Express BERT", false, ProductModel.Bert)] BertPCIe,
        [ProductInfo("QIS6100", "Fast SPI Flash IC Programmer", true)] SpiFlashProgrammer,
        [ProductInfo("QIS1100", "PinTouch", false)] PinTouch,
        [ProductInfo("QIS1300", "ADC Measurement (Xilinx)", false)] SystemMonitor,
        [ProductInfo("QIS2100", "I2C Tester", false)] I2C,
        [ProductInfo("QIS2101", "High-Speed I2C / SMBus Tester", true)] I2cSmbus,
        [ProductInfo("QIS2200", "SPI Tester", false)] Spi,
        [ProductInfo("QIS5101", "DDR4 Connectivity Tester", false)] DDR4,
        [ProductInfo("QIS6200", "SVF Player", false)] SvfPlayer,
        [ProductInfo("QIS7100", "RF Channel Tester", true)] RfTester,
        [ProductInfo("QIP9100", "JTAG to System Bus Bridge", false)] SystemBusBridge,
        [ProductInfo("QIT6100", "CPU/SoC SPI Flash IC Programmer", false)] SocSpiFlashProgrammer
    }
}
