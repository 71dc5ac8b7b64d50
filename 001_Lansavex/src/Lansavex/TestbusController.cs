/*
 * Wraps a native JTAG test-bus driver handle. Construction first points the process environment at
 * this assembly's directory, then, if no controller ID was given, enumerates devices of the type
 * and takes the single one found, puts the ID at the front of the options and asks the provider to
 * create the driver. The handle stays non-zero while open; Dispose or Close releases it once and
 * zeroes it, which is what IsClosed checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Lansavex
{
	public class TestbusController : IDisposable
	{
        private readonly ITestbusControllerProvider _provider;

		private protected IntPtr _testbusController;

		/// <summary>
		/// Process-wide flag so environment setup runs once, shared by the constructors and the
		/// static Enumerate.
		/// </summary>
		private static bool _envVarSet;

		public int TapCount { get; private protected set; }

#region Constructors
        public TestbusController() : this("Nul") { }

        public TestbusController(string controllerType) : this(controllerType, null) { }        

        public TestbusController(string controllerType, string controllerId = null, int tapCount = 1, string[] options = null)
            : this(new TestbusControllerProvider(), controllerType, controllerId, tapCount, options)
        { }

        internal TestbusController(ITestbusControllerProvider provider, string controllerType,
            string controllerId = null, int tapCount = 1, string[] options = null)
        {
			if (options == null)
				options = new string[] { };

			_provider = provider;

			TapCount = tapCount;

            if (!_envVarSet)
                setEnvironmentVariables();

		    // Auto-detection runs only without an ID: finding no device is an error, more than one
		    // is an error listing every ID, and exactly one becomes the ID.
		    if (string.IsNullOrEmpty(controllerId))
		    {
		        string[] controllerIds;
		        try
		        {
		            Enumerate(controllerType, out controllerIds);
		        }
		        catch (LansavexException)
		        {
                    // A failed enumeration leaves controllerIds null, so the driver is created
                    // without an ID option.
                    controllerIds = null; // enumeration might fail, in this case cannot check for ambiguity
		        }

                if (controllerIds != null)
                {
                    if (controllerIds.Length == 0)
                        throw new LansavexException("Cannot initialize/enumerate JTAG driver: " + controllerType);
                    else if (controllerIds.Length > 1)
                    {
                        string idList = "List of detected IDs:\n";
                        foreach (string id in controllerIds)
                            idList += id + "\n";
                        throw new LansavexException("More than one controllers of type '" + controllerType +
                            "' has been detected. Please specify controllerId parameter explicitly.\n" + idList);
                    }
                    controllerId = controllerIds[0];
                }
		    }

            if (controllerId != null)
                prepareOptions(ref options, controllerId);

        	try
			{
				_testbusController = _provider.Create(Names.DriverPrefix + controllerType, tapCount, options);
			}
            catch (ExternalException e)
            {
                throw new LansavexException("Cannot initialize JTAG driver: " + controllerType, e);
            }

            // A zero handle from the native side also counts as failure, since zero marks a closed
            // controller.
            if (_testbusController == IntPtr.Zero)
        		throw new LansavexException("Cannot initialize JTAG driver: " + controllerType);
        }
#endregion

#region Dispose/Close region
        public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
			// Clearing the handle after release makes repeated Dispose or Close calls do nothing.
			if (_testbusController != IntPtr.Zero)
			{
				_provider.Dispose(_testbusController);
				_testbusController = IntPtr.Zero;
			}

			if (disposing)
				GC.SuppressFinalize(this);
		}

		internal IntPtr GetDriverObject()
		{
			return _testbusController;
		}

		public void Close()
		{
			Dispose();
		}

		public bool IsClosed()
		{
			return _testbusController == IntPtr.Zero;
		}

		public bool IsOpen()
		{
			return !IsClosed();
		}
#endregion

        /// <summary>
        /// Enumerates test environment drivers of given type
        /// </summary>
        /// <param name="controllerType">type of driver (e.g. Mesh)</param>
        /// <param name="controllerIds">output array of driver IDs</param>
		public static void Enumerate(string controllerType, out string[] controllerIds)
		{
		    if (!_envVarSet)
                setEnvironmentVariables();

			const int key_len = 64;
			int total = 0;
            var provider = new TestbusControllerProvider();
            // Room for eight records of 65 chars each (64 plus one spare slot), 520 in all, for
            // the first try.
            char[] buffer = new char[key_len * 8 + 8];
            int err = provider.EnumerateDevices(Names.DriverPrefix + controllerType, 8, out total, buffer);
			if (err == 0)
			{
				// we may and should enumerate drivers if buffer is insufficient
				if (total > 8)
				{
					buffer = new char[total*(key_len+1)];
                    err = provider.EnumerateDevices(Names.DriverPrefix + controllerType, total, out total, buffer);
				}
			}

			if (err != 0)
				throw new LansavexException("Cannot enumerate connected devices for driver " + controllerType);

			controllerIds = new string[total];
	
			for (int i = 0; i < total; ++i)
			{
				// Record i starts at i * 65 and is then cut at its first null character; the third
				// ID, for example, begins at index 130.
				controllerIds[i] = new string(buffer, i*(key_len+1), buffer.Length-i*(key_len+1) > (key_len+1) ? key_len+1 : buffer.Length-i*(key_len+1));
				controllerIds[i] = controllerIds[i].Substring(0, controllerIds[i].IndexOf('\0'));
			}
		}

        /// <summary>
        /// Prepares options for driver creation by modifying option array to value specified in controllerId
        /// </summary>
        /// <param name="options">driver options</param>
        /// <param name="controllerID">ID of the driver</param>
        private void prepareOptions(ref string[] options, string controllerID)
        {
			if (options == null)
			{
				options = new string[1];
				options[0] = controllerID;
			}
			else
			{
				// The ID goes first and existing options follow, e.g. [a, b] with X becomes [X, a,
				// b].
				string[] newOptions = new string[options.Length + 1];
				Array.Copy(options, 0, newOptions, 1, options.Length);
				newOptions[0] = controllerID;
				options = newOptions;
			}
		}

        /// <summary>
        /// Set environment variable to provide correct directory for non-installed framework
        /// </summary>
        private static void setEnvironmentVariables()
        {
            string path = Environment.GetEnvironmentVariable(Names.Path);
            string lansavexDir = Environment.GetEnvironmentVariable(Names.LansavexDir);

            // Get location via assembly
            string location = Assembly.GetExecutingAssembly().Location;
            // Uses the assembly's own folder, falling back to .\ when its location is empty.
            string currentdir = string.IsNullOrEmpty(location)
                ? Names.DefaultPath
                : Path.GetDirectoryName(location);

            
            // (Modify PATH and) LANSAVEX_DIR
            if (path == null)
            {
                path = Names.DefaultPath;
                Environment.SetEnvironmentVariable(Names.Path, path);
            }

            if (currentdir == null)
            {
                currentdir = Names.DefaultPath;
            }

            // An existing LANSAVEX_DIR that differs from this directory stops setup with an
            // exception before LANSAVEX_DIR or PATH receive this directory.
            if (lansavexDir != null && lansavexDir != currentdir)
            {
                throw new LansavexException(string.Format("LANSAVEX is used by another application located in \"{0}\". Current directory is: \"{1}\"", lansavexDir, currentdir));
            }

            Environment.SetEnvironmentVariable(Names.LansavexDir, currentdir);

            // PATH is split on the platform separator and this directory is prepended only when no
            // entry equals it exactly, so repeated setup adds no duplicate.
            if (!path.Split(Names.PathSplitter.ToCharArray()).Contains(currentdir))
            {
                Environment.SetEnvironmentVariable(Names.Path,
                    currentdir
                    + Names.PathSplitter
                    + Environment.GetEnvironmentVariable(Names.Path));
            }

            // Set only when setup finishes, so a thrown conflict leaves the flag false and the
            // check runs again next time.
            _envVarSet = true;
        }
	}
}
