/*
 * Starts a script application from library assemblies that are stored as byte arrays in a resource
 * set. A resolve hook serves those assemblies to the runtime while they load, and then they are
 * registered as plugins before a set of script resources runs. The static constructor fills the
 * shared dictionary before Main runs, and RunCode then replaces it, removes the hook, registers
 * each library and starts the engine. The keys used in RunCode must match the loaded assemblies'
 * full names.
 */
using System;
using System.Collections.Generic;

using Produire;
using Produire.Parser;
using Produire.TypeModel;
using Produire.CoreLibrary;

using System.Reflection;
using System.Resources;
using System.IO;
using System.Windows.Forms;


class MainClass {

	private static ScriptEngine se;
	/// <summary>
	/// Maps assembly full names to loaded assemblies, and is shared by Resolve and RunCode.
	/// </summary>
	public static Dictionary<string, Assembly> list = new Dictionary<string, Assembly>();
	/// <summary>
	/// Each resource in this set is named by an assembly full name and holds that assembly's raw
	/// bytes.
	/// </summary>
	private static ResourceManager rm = new ResourceManager("SimpleClock.PApplication", typeof(MainClass).Assembly);

	static MainClass() {
		// The hook is attached before the loads so that references between the embedded assemblies
		// can be answered from list while they are loading.
		AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(Resolve);
		Assembly asm;

		asm = Assembly.Load((byte[])rm.GetObject("utopiat.Host, Version=0.1.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"));
		// The key is the loaded assembly's FullName rather than the resource name, so the two must
		// match for the later lookups to succeed.
		list[asm.FullName] = asm;
		asm = Assembly.Load((byte[])rm.GetObject("Produire.Core, Version=0.1.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"));
		list[asm.FullName] = asm;
		asm = Assembly.Load((byte[])rm.GetObject("Produire.WinControl, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"));
		list[asm.FullName] = asm;
		asm = Assembly.Load((byte[])rm.GetObject("utopiat.Control, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"));
		list[asm.FullName] = asm;
		asm = Assembly.Load((byte[])rm.GetObject("Produire.CoreLibrary, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"));
		list[asm.FullName] = asm;
		asm = Assembly.Load((byte[])rm.GetObject("Produire.File, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"));
		list[asm.FullName] = asm;
		asm = Assembly.Load((byte[])rm.GetObject("Produire.Crypto, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"));
		list[asm.FullName] = asm;
		asm = Assembly.Load((byte[])rm.GetObject("Produire.Data, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"));
		list[asm.FullName] = asm;
		asm = Assembly.Load((byte[])rm.GetObject("Produire.Network, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"));
		list[asm.FullName] = asm;
		asm = Assembly.Load((byte[])rm.GetObject("Produire.SystemInfo, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"));
		list[asm.FullName] = asm;
	}

	/// <summary>
	/// Answers a failed load by checking list and then trying a resource named exactly as
	/// requested; any exception from the load, including one for a missing resource, is swallowed.
	/// </summary>
	private static Assembly Resolve(object sender, ResolveEventArgs e
	) {
		string name = e.Name;
		Assembly asm = null;

		if (false == list.ContainsKey(name)) {
			try {
				asm = Assembly.Load((byte[])rm.GetObject(name));
			    list[asm.FullName] = asm;
			} catch {
			}
		}

		// If the loaded assembly's FullName differs from the requested name, asm is returned
		// directly; null is returned when nothing loaded.
		return list.ContainsKey(name) ? list[name] : asm;
	}

	internal void RunCode(string [] args) {

		// After this line Resolve is detached, so later loads no longer consult the embedded
		// resources.
		list = PluginManager.GetResourceAssemblies(list);
		AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(Resolve);

		PluginManager.LoadBaseLibrary();

		//現在のプロダイアクセス
		PluginManager plugMan = new PluginManager();

		//プラグイン
		plugMan.LoadAsStandard(list
			["utopiat.Host, Version=0.1.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"]
			, "utopiat.Host.dll"
		);
		// Each call looks up the assembly by full name and pairs it with a file name, and the
		// indexer throws KeyNotFoundException if the key is absent from the returned dictionary.
		plugMan.LoadAsStandard(list
			["Produire.Core, Version=0.1.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"]
			, "Produire.Core.dll"
		);
		plugMan.LoadAsStandard(list
			["Produire.WinControl, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"]
			, "Produire.WinControl.dll"
		);
		plugMan.LoadAsStandard(list
			["utopiat.Control, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"]
			, "utopiat.Control.dll"
		);
		plugMan.LoadAsStandard(list
			["Produire.CoreLibrary, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"]
			, "Produire.CoreLibrary.dll"
		);
		plugMan.LoadAsStandard(list
			["Produire.File, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"]
			, "Produire.File.dll"
		);
		plugMan.LoadAsStandard(list
			["Produire.Crypto, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"]
			, "Produire.Crypto.dll"
		);
		plugMan.LoadAsStandard(list
			["Produire.Data, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"]
			, "Produire.Data.dll"
		);
		plugMan.LoadAsStandard(list
			["Produire.Network, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"]
			, "Produire.Network.dll"
		);
		plugMan.LoadAsStandard(list
			["Produire.SystemInfo, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"]
			, "Produire.SystemInfo.dll"
		);

		//現在のアセンブリ
		Assembly asm = Assembly.GetEntryAssembly();

		//通知の方法
		ScriptEngine.SetMessageNotifier(new WinFormMessageNotifier());

		// スクリプトエンジンクラス
		se = new ScriptEngine();
		// The command-line arguments are handed on to the scripts.
		se.ApplicationArguments = args;
		se.SetDreamer();

		SourceUnit su;

		// Loads the base name plus 23 script resources from the entry assembly.
		su = SourceUnit.Load(
			 asm
			, "SimpleClock"
			, "SimpleClock.rdrx"
			, "SimpleClock1.rdrx"
			, "SimpleClock2.rdrx"
			, "SimpleClock3.rdrx"
			, "SimpleClock4.rdrx"
			, "SimpleClock5.rdrx"
			, "SimpleClock6.rdrx"
			, "SimpleClock7.rdrx"
			, "SimpleClock8.rdrx"
			, "SimpleClock9.rdrx"
			, "SimpleClock10.rdrx"
			, "SimpleClock11.rdrx"
			, "SimpleClock12.rdrx"
			, "SimpleClock13.rdrx"
			, "SimpleClock14.rdrx"
			, "SimpleClock15.rdrx"
			, "SimpleClock16.rdrx"
			, "SimpleClock17.rdrx"
			, "SimpleClock18.rdrx"
			, "SimpleClock19.rdrx"
			, "SimpleClock20.rdrx"
			, "SimpleClock21.rdrx"
			, "SimpleClock22.rdrx"
		);
		se.Run(su, plugMan);

	}

	/// <summary>
	/// Windows Forms needs a single-threaded apartment, and the static constructor has already run
	/// before this method's body.
	/// </summary>
	[STAThread]
	public static void Main(string [] args) {

		// Both calls must come before any window is created; otherwise
		// SetCompatibleTextRenderingDefault throws InvalidOperationException.
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);

		MainClass mc;
		mc = new MainClass();

		mc.RunCode(args);

	}
}
