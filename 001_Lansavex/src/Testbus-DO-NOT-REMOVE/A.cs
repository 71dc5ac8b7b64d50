using System;
using System.Linq;

namespace A
{
	class A
	{
		internal static readonly string fx = ba.cw.G();

		private readonly d source;

		private readonly Action<bool, string> notify;

		private readonly bool quiet;

		private readonly bool granted;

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
			if (!primary.c())
			{
				bool found;
				bool unused;
				i.A(out found, out unused);
				if (found)
				{
					primary = new i();
				}
			}
			valid = primary.C();
			this.source = ((valid && primary.F() && primary.B()) ? new J(primary) : primary);
			if (!primary.F())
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
					valid &= this.source.C();
				}
				this.notify(!this.source.F(), this.source.A(false));
				if (primary.F())
				{
					this.granted = primary.I();
				}
				else
				{
					this.granted = false;
				}
				if (this.source != primary)
				{
					if (this.source.F())
					{
						this.granted = (this.IsGranted & this.source.I());
					}
					else
					{
						this.granted = false;
					}
				}
				this.notify(!this.IsGranted, this.source.b(this.IsGranted));
				if (this.IsGranted && valid)
				{
					return;
				}
				this.notify(true, this.source.m());
				this.notify(true, ba.cw.D());
				throw new Lansavex.LansavexException(this.source.m());
			}
		}

		internal void gb(Action<string> reportName, Action<int, int[]> reportValues)
		{
			if (this.IsGranted)
			{
				reportName(this.source.J());
				reportValues(this.source.j(), this.source.K().ToArray<int>());
				return;
			}
			if (!this.source.F())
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
				throw new Lansavex.LansavexException(this.source.m());
			}
		}

		internal IntPtr gb(Type type, Func<string, IntPtr> resolve)
		{
			if (this.presetEntries.Any(entry => entry.StartsWith(type.Name + ba.cw.aV())))
			{
				string value = this.presetEntries
					.Single(entry => entry.StartsWith(type.Name + ba.cw.aV()))
					.Substring(type.Name.Length + 1);
				return resolve(value);
			}
			if (!this.source.F())
			{
				return resolve(null);
			}
			g feature = ResolveFeature(type);
			a granted = null;
			if (!this.source.A(feature, ref granted) || !this.IsGranted)
			{
				this.ThrowNotGranted(feature);
			}
			return resolve(granted.e());
		}

		internal int gb(g feature, Lansavex.LansavexInstrument.LansavexHost host, Func<int> action)
		{
			if (this.source.F())
			{
				a granted = null;
				if (!this.source.A(feature, ref granted) || !this.IsGranted)
				{
					this.ThrowNotGranted(feature);
				}
				if (!new Lansavex.InstrumentProvider(this).InvokeCheckTargetDevice(host, granted.e()))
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
			throw new Lansavex.LansavexException(ba.cw.F() + feature.ToString() + ba.cw.f() + this.source.H());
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
