using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Lansavex
{
	/// <summary>
	/// Wraps several driver handles into one native composite handle. The sub-drivers keep
	/// ownership of their own handles.
	/// </summary>
	public class TestbusControllerComposite : TestbusController
	{
		private readonly TestbusController[] _drivers;

		private IntPtr[] InitialDrivers { get; set; }

		/// <summary>
		/// TestbusControllerComposite constructor.
		/// It is designed to provide per-subChainWorkspace/erpService results separation
		/// and integration for particular test scenario.
		/// 
		/// Creates a new composite wrapper of given drivers, that separates results of the 
		/// sub-scan chain identified by every driver, and pretends to be the union of all 
		/// subchains from Lansavex application point of view.
		/// 
		/// It is not recommended to use non-composite drivers (e.g. Nul) in construction of 
		/// composite drivers, because the results of such operations are not supposed to be
		/// predictable.
		/// 
		/// There are some intricacies:
		///
		/// * Every driver ID must be unique, because the library must differ one sub-scan chain from
		/// another. If not, an "ambiguiuty of JTAG drivers" exception will be thrown.
		/// 
		/// * The order of drivers matters. The output results in particular TAP identify some drivers for which
		/// these results have been createed. The output results without TAP suffix will be the result
		/// of the first driver in constructor call, etc.
		/// 
		/// * There will be warning for ambiguity if some driver is reused in different composite driver instances.
		/// Treat it an as error, because such situation (using same driver twice) might cause hangups in apps.
		/// 
		/// * Every sub-driver must be explicitly disposed to free resource. If a composite driver disposed,
		/// the results that are not suffixed by TAP number might contain garbage.
		/// 
		/// 
		/// </summary>
		/// <param name="controllers">One or more non-composite test environment drivers</param>
		public TestbusControllerComposite(TestbusController[] controllers)
		{
			// InitialDrivers is taken from this copy, while _drivers keeps the caller's array.
			TestbusController[] controllersCopy = new TestbusController[controllers.Length];

			// Calculate sum of TAP number
			TapCount = 0;
			// controllers must not be null. Example: sub-drivers with 2, 1 and 1 TAPs give 4, and
			// subtracting the shared TAP 0 leaves 3.
			for (int i = 0; i < controllers.Length; ++i)
			{
				controllersCopy[i] = controllers[i];
				TapCount += controllers[i].TapCount;
			}

			// TAP 0 is shared (mandatory!)
			--TapCount;

			// Convert array of given JTAG drivers TestbusController[] to 
			// IntPtr[], apply .NET SDK call (DLL-import), and store in a 
			// testbusController member of base class for further use
			
			var drivers = new IntPtr[controllers.Length];
			for (int i = 0; i < controllers.Length; ++i)
			{
				// Raw handles are passed, so each sub-driver must stay open while the composite is
				// used.
				drivers[i] = controllers[i].GetDriverObject();
			}
 
			_drivers = controllers;

			// Handles are captured at construction and keep their values even after a sub-driver
			// is disposed.
			InitialDrivers = controllersCopy.Select(d => d.GetDriverObject()).ToArray();

			try
			{
				_testbusController = CreateDriverComposite(controllers.Length, drivers);
			}
			catch (ExternalException e)
			{
				throw new LansavexException("Cannot initialize composite JTAG driver: ", e);
			}

			// A null handle is treated as failure, as in the base class.
			if (_testbusController == IntPtr.Zero)
				throw new LansavexException("Cannot initialize composite JTAG driver");
		}

		[DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr CreateDriverComposite(int driverCount, IntPtr[] drivers);

		/// <summary>
		/// Hides rather than overrides the base method, so calls through a TestbusController
		/// reference use the base check on the composite handle. This version reports closed as
		/// soon as any sub-driver is closed.
		/// </summary>
		public new bool IsClosed()
		{
			foreach (var driver in _drivers)
			{
				if (driver.IsClosed())
					return true;
			}

			return false;
		}
	}
}
