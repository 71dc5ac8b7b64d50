/*
 * Reads and configures an ADC on a host using string names for the measurement, parameter, value
 * and channel. Each call returns an int, and a read also delivers its value through an out double.
 */
namespace Lansavex
{
    internal interface ISystemMonitorProvider
    {
        int InvokeAdcRead(LansavexInstrument.LansavexHost lansavexHost, string measurementType, out double measuredValue);
        int InvokeAdcConfigure(LansavexInstrument.LansavexHost lansavexHost, string param, string value);
        int InvokeAdcConfigureChannel(LansavexInstrument.LansavexHost lansavexHost, string channel, string param, string value);
        int InvokeAdcHelp(LansavexInstrument.LansavexHost lansavexHost);
    }
}
