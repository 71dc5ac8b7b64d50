using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Lansavex
{
	/// <summary>
	/// Receives native report callbacks, one per registered scan-chain handler, and forwards them
	/// to the current Reporter tagged with the host name.
	/// </summary>
	class ReportHandler
	{
		private readonly IReporterProvider _provider;

		internal Reporter Reporter { get; set; }

		internal ReportHandler(Reporter reporter) : this(new ReporterProvider(), reporter) { }

		internal ReportHandler(IReporterProvider provider, Reporter reporter)
		{
			_provider = provider;
			Reporter = reporter;
		}

		/// <summary>
		/// Register callback for given ScanchainHandler pointer and subscribe for report messages from it
		/// </summary>
		/// <param name="pScanchainHandler"></param>
		Dictionary<ReporterCallback, string> callbacks = new Dictionary<ReporterCallback, string>();
		internal void RegisterHost(string name, IntPtr pScanchainHandler)
		{
			// Keys are compared by reference, so registering the same pointer twice creates two
			// separate callbacks.
			callbacks.Add(new ReporterCallback(this, pScanchainHandler), name);
		}

		/// <summary>
		/// Unregister callback for given ScanchainHandler pointer
		/// </summary>
		/// <param name="pScanchainHandler"></param>
		internal void UnregisterHost(IntPtr pScanchainHandler)
		{
			// The keys are copied first because removing from a Dictionary while enumerating it
			// throws InvalidOperationException.
			foreach (var callback in new List<ReporterCallback>(callbacks.Keys))
				if (pScanchainHandler == callback.ReporterHost)
				{
					// Native unregistration comes before the handle is freed, so the native side
					// cannot call back into a delegate the GC may reclaim.
					callback.UnregisterCallback();
					callbacks.Remove(callback);
				}
		}

		/// <summary>
		/// Internal method for known reporter host. Writes report with level and message using existing reporters.
		/// </summary>
		/// <param name="callback"></param>
		/// <param name="level"></param>
		/// <param name="message"></param>
		void Report(ReporterCallback callback, int level, string message)
		{
			// Throws KeyNotFoundException for a callback already removed. "UNK" is used only when
			// the host was registered with a null name.
			string callbackString = callbacks[callback] ?? "UNK";
			// With no Reporter set, messages are dropped.
			if (Reporter != null)
				Reporter.Report(callbackString, level, message);
		}

		/// <summary>
		/// Recognized callback interface, performs unmanaging while invokation report and unregister self
		/// </summary>
		class ReporterCallback
		{
			private readonly ReportHandler _reportHandler;
			private GCHandle _gch;

			internal readonly IntPtr ReporterHost;

			internal ReporterCallback(ReportHandler handler, IntPtr pReporterHost)
			{
				_reportHandler = handler;
				ReporterHost = pReporterHost;

				// The GCHandle keeps the delegate alive while native code holds its function
				// pointer. Without it the GC could collect the delegate.
				ReporterCallbackDelegate callbackDelegate = ReporterCallbackFunction;
				_gch = GCHandle.Alloc(callbackDelegate);
				_reportHandler._provider.InvokeRegisterReporterCallback(pReporterHost, Marshal.GetFunctionPointerForDelegate(callbackDelegate));
			}

			/// <summary>
			/// The calling convention must match the callback type the native side expects, which
			/// is separate from the Cdecl imports.
			/// </summary>
			[UnmanagedFunctionPointer(CallingConvention.StdCall)]
			delegate void ReporterCallbackDelegate(int level, string message);

			/// <summary>
			/// UnmanagedFunctionPointer-marshalling delegate function
			/// </summary>
			/// <param name="level"></param>
			/// <param name="message"></param>
			void ReporterCallbackFunction(int level, string message)
			{
				if (_reportHandler != null)
				{
					_reportHandler.Report(this, level, message);
				}
			}

			/// <summary>
			/// Send callback unregister command and free handle pins
			/// </summary>
			internal void UnregisterCallback()
			{
				_reportHandler._provider.InvokeUnregisterReporterCallback(ReporterHost);
				// A GCHandle can be freed only once, so calling UnregisterCallback twice throws
				// InvalidOperationException.
				_gch.Free();
			}
		}
	}
}
