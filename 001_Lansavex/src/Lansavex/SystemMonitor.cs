namespace Lansavex
{
	/// <summary>
	/// Each named reading passes a fixed measurement-type string to Read. The Min/Max variants
	/// differ only in that string, which is interpreted by the native side.
	/// </summary>
	public class SystemMonitor : LansavexInstrument
	{
		private readonly ISystemMonitorProvider _provider;

		public SystemMonitor(Testbus testbus)
			: this(new SystemMonitorProvider(testbus.lc), testbus)
		{ }

		internal SystemMonitor(ISystemMonitorProvider provider, Testbus testbus)
			: base(testbus)
		{
			_provider = provider;
		}

		public void Temperature(string location, out double temp)
		{
			Read(location, "TEMP", out temp);
		}

		public void TemperatureMax(string location, out double tempMax)
		{
			Read(location, "MAXTEMP", out tempMax);
		}

		public void TemperatureMin(string location, out double tempMin)
		{
			Read(location, "MINTEMP", out tempMin);
		}

		public void VoltageCore(string location, out double voltage)
		{
			Read(location, "VCCINT", out voltage);
		}

		public void VoltageCoreMax(string location, out double voltageMax)
		{
			Read(location, "MAXVCCINT", out voltageMax);
		}

		public void VoltageCoreMin(string location, out double voltageMin)
		{
			Read(location, "MINVCCINT", out voltageMin);
		}

		public void VoltageAux(string location, out double voltage)
		{
			Read(location, "VCCAUX", out voltage);
		}

		public void VoltageAuxMax(string location, out double voltageMax)
		{
			Read(location, "MAXVCCAUX", out voltageMax);
		}

		public void VoltageAuxMin(string location, out double voltageMin)
		{
			Read(location, "MINVCCAUX", out voltageMin);
		}

		public void VoltageBram(string location, out double voltage)
		{
			Read(location, "VCCBRAM", out voltage);
		}

		public void VoltageBramMax(string location, out double voltageMax)
		{
			Read(location, "MAXVCCBRAM", out voltageMax);
		}

		public void VoltageBramMin(string location, out double voltageMin)
		{
			Read(location, "MINVCCBRAM", out voltageMin);
		}

		public void VoltagePsLpd(string location, out double voltage)
		{
			Read(location, "VCC_PSINTLP", out voltage);
		}

		public void VoltagePsFpd(string location, out double voltage)
		{
			Read(location, "VCC_PSINTFP", out voltage);
		}

		public void VoltagePsAux(string location, out double voltage)
		{
			Read(location, "VCC_PSAUX", out voltage);
		}

		public void VoltagePsLpdMin(string location, out double voltageMin)
		{
			Read(location, "MINVCC_PSINTLP", out voltageMin);
		}

		public void VoltagePsFpdMin(string location, out double voltageMin)
		{
			Read(location, "MINVCC_PSINTFP", out voltageMin);
		}

		public void VoltagePsAuxMin(string location, out double voltageMin)
		{
			Read(location, "MINVCC_PSAUX", out voltageMin);
		}

		public void VoltagePsLpdMax(string location, out double voltageMax)
		{
			Read(location, "MAXVCC_PSINTLP", out voltageMax);
		}

		public void VoltagePsFpdMax(string location, out double voltageMax)
		{
			Read(location, "MAXVCC_PSINTFP", out voltageMax);
		}

		public void VoltagePsAuxMax(string location, out double voltageMax)
		{
			Read(location, "MAXVCC_PSAUX", out voltageMax);
		}

		/// <summary>
		/// Read adc value for given location and measurement type
		/// </summary>
		/// <param name="location">
		/// an Lansavex host on which adc operates
		/// </param>
		/// <param name="measurementType">
		/// the type of measurement (e.g. temperature, vccInt)
		/// </param>
		/// <param name="measuredValue">
		/// the output value
		/// </param>
		public void Read(string location, string measurementType, out double measuredValue)
		{
			// GetLansavexHost resolves the location before any native call, so an invalid location
			// fails before the provider is reached.
			Read(GetLansavexHost(location), measurementType, out measuredValue);
		}

		/// <summary>
		/// Configure system monitor properties
		/// </summary>
		/// <param name="location">
		/// an Lansavex host on which adc operates
		/// </param>
		/// <param name="param">
		/// parameter name
		/// </param>
		/// <param name="value">
		/// parameter value
		/// </param>
		public void Configure(string location, string param, string value)
		{
			Configure(GetLansavexHost(location), param, value);
		}

		/// <summary>
		/// Configure system monitor channel properties
		/// </summary>
		/// <param name="location">
		/// an Lansavex host on which adc operates
		/// </param>
		/// <param name="channel">
		/// channel name
		/// </param>
		/// <param name="param">
		/// parameter name
		/// </param>
		/// <param name="value">
		/// parameter value
		/// </param>
		public void ConfigureChannel(string location, string channel, string param, string value)
		{
			ConfigureChannel(GetLansavexHost(location), channel, param, value);
		}

		/// <summary>
		/// Prints help message to the reporter
		/// </summary>
		/// <param name="location">
		/// an Lansavex host on which adc operates
		/// </param>
		public void Help(string location)
		{
			// Help text goes to the reporter, not to the caller.
			Help(GetLansavexHost(location));
		}


		/// <summary>
		/// Only a zero return means success. Any other code becomes a LansavexException, and the
		/// code itself is not included in the message.
		/// </summary>
		private void Read(LansavexHost lansavexHost, string measurementType, out double measuredValue)
		{
			if (_provider.InvokeAdcRead(lansavexHost, measurementType, out measuredValue) != 0)
			{
				// measuredValue is reset to 0 so no partial native value is left in it.
				measuredValue = 0;
				throw new LansavexException("Cannot read system monitor/adc measurement");
			}
		}

		private void Configure(LansavexHost lansavexHost, string param, string value)
		{
			// Nonzero means failure, as in Read. The provider's code is not included in the
			// message.
			if (_provider.InvokeAdcConfigure(lansavexHost, param, value) != 0)
			{
				throw new LansavexException("Cannot configure system monitor/adc");
			}
		}

		private void ConfigureChannel(LansavexHost lansavexHost, string channel, string param, string value)
		{
			// Nonzero means failure, as in Read.
			if (_provider.InvokeAdcConfigureChannel(lansavexHost, channel, param, value) != 0)
			{
				throw new LansavexException("Cannot configure system monitor/adc channel");
			}
		}

		private void Help(LansavexHost lansavexHost)
		{
			if (_provider.InvokeAdcHelp(lansavexHost) != 0)
			{
				throw new LansavexException("Cannot access system monitor help");
			}
		}
	}
}
