/*
 * Decides at construction whether licensed use is granted, then gates instrument features on that
 * decision. The constructor picks a license source, refreshes it and reports through the notify
 * callback. It throws LansavexException when a license is present but either grant is refused or a
 * Refresh call returned false. The gb overloads later use the stored source and granted flag. One
 * passes host identifiers to callbacks, one resolves a value for an instrument type after checking
 * preset entries, and one checks a feature against a target device before running an action.
 */
using System;
using System.Linq;
using d = App.Licensing.LicenseBase;
using j = App.Licensing.LicenseRecord;
using i = App.Licensing.OnlineLicense;
using J = App.Licensing.OfflineLicenseClient;
using a = App.Licensing.FeatureInfo;
using g = App.Licensing.ProductModel;

namespace A
{
	class A
	{
		internal static readonly string fx = ba.cw.G();

		private readonly d source;

		private readonly Action<bool, string> notify;

		private readonly bool quiet;

		private readonly bool granted;

		/// <summary>
		/// Consulted by gb(Type, ...) before any license lookup; an entry matches when it starts
		/// with the type name followed by ba.cw.aV().
		/// </summary>
		private string[] presetEntries = new string[]
		{
			ba.cw.A(),
			ba.cw.a(),
			ba.cw.B(),
			ba.cw.b()
		};

		internal bool IsGranted
		{
			get
			{
				return this.granted;
			}
		}

		internal A(Action<bool, string> notify, bool quiet = false)
		{
			this.notify = notify;
			this.quiet = quiet;
			d primary = new j();
			bool valid;
			// When primary reports nothing stored, a new i replaces it, but only if i.IsAvailable
			// sets found.
			if (!primary.IsStored())
			{
				bool found;
				bool unused;
				i.IsAvailable(out found, out unused);
				if (found)
				{
					primary = new i();
				}
			}
			valid = primary.Refresh();
			// Wrapped in J only if Refresh succeeded, primary has a license and IsServerBound is
			// true; otherwise source and primary are the same object.
			this.source = ((valid && primary.HasLicense() && primary.IsServerBound()) ? new J(primary) : primary);
			// With no license, granted stays false and a single notification is sent, flagged
			// false in quiet mode; no exception is thrown.
			if (!primary.HasLicense())
			{
				this.granted = false;
				if (this.quiet)
				{
					this.notify(false, ba.cw.C());
					return;
				}
				this.notify(true, ba.cw.c());
				return;
			}
			else
			{
				if (this.source != primary)
				{
					valid &= this.source.Refresh();
				}
				this.notify(!this.source.HasLicense(), this.source.GetDescription(false));
				if (primary.HasLicense())
				{
					this.granted = primary.IsValid();
				}
				else
				{
					this.granted = false;
				}
				if (this.source != primary)
				{
					if (this.source.HasLicense())
					{
						// When source is a wrapper, both primary and source must report IsValid
						// for granted to stay true.
						this.granted = (this.IsGranted & this.source.IsValid());
					}
					else
					{
						this.granted = false;
					}
				}
				this.notify(!this.IsGranted, this.source.GetStatusText(this.IsGranted));
				if (this.IsGranted && valid)
				{
					return;
				}
				this.notify(true, this.source.LastError.ErrorString);
				this.notify(true, ba.cw.D());
				throw new Lansavex.LansavexException(this.source.LastError.ErrorString);
			}
		}

		internal void gb(Action<string> reportName, Action<int, int[]> reportValues)
		{
			if (this.IsGranted)
			{
				reportName(this.source.GetDeviceLibraryMask());
				reportValues(this.source.GetHostGlobalId(), this.source.GetHostGlobalIds().ToArray<int>());
				return;
			}
			if (!this.source.HasLicense())
			{
				if (this.quiet)
				{
					this.notify(true, ba.cw.C());
					return;
				}
				this.notify(true, ba.cw.d());
				return;
			}
			else
			{
				throw new Lansavex.LansavexException(this.source.LastError.ErrorString);
			}
		}

		internal IntPtr gb(Type type, Func<string, IntPtr> resolve)
		{
			// Single throws if more than one entry matches; the value passed on drops the type
			// name and one further character.
			if (this.presetEntries.Any(entry => entry.StartsWith(type.Name + ba.cw.aV())))
			{
				string value = this.presetEntries
					.Single(entry => entry.StartsWith(type.Name + ba.cw.aV()))
					.Substring(type.Name.Length + 1);
				return resolve(value);
			}
			if (!this.source.HasLicense())
			{
				return resolve(null);
			}
			g feature = ResolveFeature(type);
			a granted = null;
			if (!this.source.TryGetFeature(feature, ref granted) || !this.IsGranted)
			{
				this.ThrowNotGranted(feature);
			}
			return resolve(granted.GetLimit());
		}

		/// <summary>
		/// The feature and target-device checks run only when source holds a license; the action's
		/// result is returned unchanged.
		/// </summary>
		internal int gb(g feature, Lansavex.LansavexInstrument.LansavexHost host, Func<int> action)
		{
			if (this.source.HasLicense())
			{
				a granted = null;
				if (!this.source.TryGetFeature(feature, ref granted) || !this.IsGranted)
				{
					this.ThrowNotGranted(feature);
				}
				if (!new Lansavex.InstrumentProvider(this).InvokeCheckTargetDevice(host, granted.GetLimit()))
				{
					this.ThrowNotGranted(feature);
				}
			}
			return action();
		}

		private static g ResolveFeature(Type type)
		{
			if (type == null || !type.IsSubclassOf(typeof(Lansavex.Instrument)))
			{
				string typeName;
				if (type == null)
				{
					typeName = null;
				}
				else
				{
					typeName = type.ToString();
				}
				throw new Lansavex.LansavexException(ba.cw.E() + typeName);
			}
			// Only the first ci attribute declared directly on the type is used. Video carries
			// ci(typeof(Uart)), so its feature is parsed from the name Uart.
			ci[] hosts = (ci[])type.GetCustomAttributes(typeof(ci), false);
			if (hosts.Length != 0)
			{
				type = hosts[0].HostType;
			}
			string name = type.Name;
			try
			{
				return (g)Enum.Parse(typeof(g), name);
			}
			catch (ArgumentException)
			{
				throw new Lansavex.LansavexException(ba.cw.e() + name);
			}
		}
		
		private void ThrowNotGranted(g feature)
		{
			throw new Lansavex.LansavexException(ba.cw.F() + feature.ToString() + ba.cw.f() + this.source.GetLicenseTypeName());
		}

		[AttributeUsage(AttributeTargets.Class)]
		internal class ci : Attribute
		{
			internal readonly Type HostType;

			internal ci(Type hostType)
			{
			    this.HostType = hostType;
			}
		}
	}
}
