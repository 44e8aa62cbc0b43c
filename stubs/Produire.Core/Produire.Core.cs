// Stand-in for the script runtime's Produire.Core, a host program that is not rebuilt here: only
// the members that the launchers and plug-ins in this tree call. Run interprets no script; it
// prints what the launcher handed over and returns.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Produire
{
	public interface IProduireClass { }
	public interface IProduireStaticClass { }

	public class ProduireException : Exception
	{
		public ProduireException(string message) : base(message) { }
	}

	// The words a script uses for a procedure and its parameters; the stand-in reads none of them.
	public class 自分Attribute : Attribute { public 自分Attribute(string 助詞) { } }
	public class 自分からAttribute : Attribute { }
	public class をAttribute : Attribute { }
	public class へAttribute : Attribute { }
	public class からAttribute : Attribute { }
	public class としてAttribute : Attribute { }
	public class でAttribute : Attribute { }
	public class というAttribute : Attribute { }
	public class とAttribute : Attribute { }
	public class 省略Attribute : Attribute { public 省略Attribute(object 既定値) { } }
	public class 手順名Attribute : Attribute { public 手順名Attribute(string 補語, string 動詞) { } }
	public class 手順Attribute : Attribute { public 手順Attribute(string 名前) { } }
	public class 動詞Attribute : Attribute { public 動詞Attribute(params string[] 動詞) { } }
	public class 補語Attribute : Attribute { public 補語Attribute(string 補語) { } }

	public static class RuntimeHelper
	{
		public static void InitApp() { }
	}

	public class ScriptEngine
	{
		static object notifier;

		public string[] ApplicationArguments { get; set; }

		public static void SetMessageNotifierName(string typeName)
		{
			// The name carries the runtime's public key token, which a stand-in can't: its assembly
			// is found among those loaded by simple name.
			int comma = typeName.IndexOf(',');
			string assemblyName = new AssemblyName(typeName.Substring(comma + 1).Trim()).Name;
			Assembly assembly = Array.Find(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == assemblyName);
			SetMessageNotifier(Activator.CreateInstance(assembly.GetType(typeName.Substring(0, comma), true)));
		}

		public static void SetMessageNotifier(object messageNotifier)
		{
			notifier = messageNotifier;
		}

		public void SetDreamer() { }
		public void SetInvokeControl() { }
		public void LoadAppResource(string resourceName) { }

		public void Run(Parser.SourceUnit unit, TypeModel.PluginManager plugins)
		{
			Console.WriteLine("Stand-in runtime: no script is run. Handed over:");
			Console.WriteLine("unit: " + unit.Name + " from " + unit.Assembly.GetName().Name);
			foreach (string script in unit.Scripts)
				Console.WriteLine("script: " + script);
			foreach (KeyValuePair<string, Assembly> library in plugins.Libraries)
				Console.WriteLine("library: " + library.Key + " = " + library.Value.FullName);
			Console.WriteLine("notifier: " + (notifier == null ? "(none)" : notifier.GetType().FullName));
			Console.WriteLine("arguments: " + string.Join(" ", ApplicationArguments));
		}
	}
}

namespace Produire.Parser
{
	public class SourceUnit
	{
		internal Assembly Assembly;
		internal string Name;
		internal string[] Scripts;

		public static SourceUnit Load(Assembly assembly, string name, params string[] scripts)
		{
			return new SourceUnit { Assembly = assembly, Name = name, Scripts = scripts };
		}
	}
}

namespace Produire.TypeModel
{
	public class PluginManager
	{
		internal readonly List<KeyValuePair<string, Assembly>> Libraries = new List<KeyValuePair<string, Assembly>>();

		public static Dictionary<string, Assembly> GetResourceAssemblies(Dictionary<string, Assembly> assemblies)
		{
			// Names that failed to load stay out; the rest are found by simple name and version.
			var found = new Dictionary<string, Assembly>(new NameAndVersionComparer());
			foreach (KeyValuePair<string, Assembly> entry in assemblies)
				if (entry.Value != null)
					found[entry.Key] = entry.Value;
			return found;
		}

		public static void LoadBaseLibrary() { }

		public void LoadAsStandard(Assembly assembly, string fileName)
		{
			Libraries.Add(new KeyValuePair<string, Assembly>(fileName, assembly));
		}

		// A stand-in can't carry the public key token that the launchers name, so assembly names
		// are matched by simple name and version.
		class NameAndVersionComparer : IEqualityComparer<string>
		{
			static string Key(string fullName)
			{
				var name = new AssemblyName(fullName);
				return name.Name + ", " + name.Version;
			}

			public bool Equals(string x, string y) { return Key(x) == Key(y); }
			public int GetHashCode(string fullName) { return Key(fullName).GetHashCode(); }
		}
	}
}
