partial class MainClass
{
	/// <summary>
	/// Script engine created in RunCode and kept in a static field; it stays null until RunCode
	/// reaches the point where it is constructed.
	/// </summary>
	static Produire.ScriptEngine se;

	/// <summary>
	/// Cache of loaded assemblies, keyed by full display name; a null value marks a name that was
	/// already requested and could not be loaded from the resources.
	/// </summary>
	public static System.Collections.Generic.Dictionary<string, System.Reflection.Assembly> list;
	static System.Resources.ResourceManager rm;

	/// <summary>
	/// Answers AssemblyResolve by looking the requested name up in the resource table; the first
	/// request for a name stores null before trying, so later requests for that name return the
	/// cached result instead of loading again.
	/// </summary>
	static System.Reflection.Assembly Resolve(object _sender, System.ResolveEventArgs _args)
	{
		string name = _args.Name;
		if(!list.ContainsKey(name))
		{
			list[name] = null;
			try
			{
				System.Reflection.Assembly assm = System.Reflection.Assembly.Load((byte[])rm.GetObject(name));
				// The entry is stored under the loaded assembly's FullName, so the return below
				// yields it only when that equals the requested name; otherwise the null stored
				// above is returned.
				list[assm.FullName] = assm;
			}
			catch
			{
			}
		}

		return list[name];
	}

	/// <summary>
	/// Runs before Main, so list and rm are ready, and all nine assemblies are loaded from resource
	/// bytes, before any code that needs them executes.
	/// </summary>
	static MainClass()
	{
		list = new System.Collections.Generic.Dictionary<string,System.Reflection.Assembly>();
		rm = new System.Resources.ResourceManager("WeldaLin.PApplication", typeof (MainClass).Assembly);
		// Subscribed first, so an exception thrown while loading the assemblies below still
		// reaches HandleException.
		System.AppDomain.CurrentDomain.UnhandledException += new System.UnhandledExceptionEventHandler(HandleException);

		System.Reflection.Assembly assembly;
		assembly = System.Reflection.Assembly.Load((byte[])rm.GetObject("utopiat.Host, Version=0.1.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"));
		list[assembly.FullName] = assembly;
		assembly = System.Reflection.Assembly.Load((byte[])rm.GetObject("Produire.Core, Version=0.1.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"));
		list[assembly.FullName] = assembly;
		assembly = System.Reflection.Assembly.Load((byte[])rm.GetObject("Produire.WinControl, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"));
		list[assembly.FullName] = assembly;
		assembly = System.Reflection.Assembly.Load((byte[])rm.GetObject("Produire.CoreLibrary, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"));
		list[assembly.FullName] = assembly;
		assembly = System.Reflection.Assembly.Load((byte[])rm.GetObject("Produire.Crypto, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"));
		list[assembly.FullName] = assembly;
		assembly = System.Reflection.Assembly.Load((byte[])rm.GetObject("Produire.SystemInfo, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"));
		list[assembly.FullName] = assembly;
		assembly = System.Reflection.Assembly.Load((byte[])rm.GetObject("Produire.File, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"));
		list[assembly.FullName] = assembly;
		assembly = System.Reflection.Assembly.Load((byte[])rm.GetObject("Produire.Data, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"));
		list[assembly.FullName] = assembly;
		assembly = System.Reflection.Assembly.Load((byte[])rm.GetObject("Produire.Network, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"));
		list[assembly.FullName] = assembly;

		// Hooked only after the preloads, so it serves just the names not loaded above; it relies
		// on list and rm already being set.
		System.AppDomain.CurrentDomain.AssemblyResolve += new System.ResolveEventHandler(Resolve);
	}

	/// <summary>
	/// Windows Forms requires the main thread to be single-threaded apartment.
	/// </summary>
	[System.STAThread]
	public static void Main(string[] args)
	{
		System.Windows.Forms.Application.EnableVisualStyles();
		// Must run before any window is created, which is why these calls come first in Main.
		System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
		Produire.RuntimeHelper.InitApp();
		MainClass mc = new MainClass();
		mc.RunCode(args);
	}

	internal void RunCode(string[] args){
		// The cache is replaced by the plugin manager's result, and the lookups below index that
		// returned dictionary.
		list = Produire.TypeModel.PluginManager.GetResourceAssemblies(list);
		// A new delegate wrapping the same static method compares equal to the one added, so this
		// removes the handler registered in the static constructor.
		System.AppDomain.CurrentDomain.AssemblyResolve -= new System.ResolveEventHandler(Resolve);
		Produire.TypeModel.PluginManager.LoadBaseLibrary();
		Produire.TypeModel.PluginManager host = new Produire.TypeModel.PluginManager();
		// Each lookup throws KeyNotFoundException if the name is absent from the dictionary
		// returned above.
		host.LoadAsStandard(list[@"utopiat.Host, Version=0.1.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"], @"utopiat.Host.dll");
		host.LoadAsStandard(list[@"Produire.Core, Version=0.1.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"], @"Produire.Core.dll");
		host.LoadAsStandard(list[@"Produire.WinControl, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"], @"Produire.WinControl.dll");
		host.LoadAsStandard(list[@"Produire.CoreLibrary, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"], @"Produire.CoreLibrary.dll");
		host.LoadAsStandard(list[@"Produire.Crypto, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"], @"Produire.Crypto.dll");
		host.LoadAsStandard(list[@"Produire.SystemInfo, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"], @"Produire.SystemInfo.dll");
		host.LoadAsStandard(list[@"Produire.File, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"], @"Produire.File.dll");
		host.LoadAsStandard(list[@"Produire.Data, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"], @"Produire.Data.dll");
		host.LoadAsStandard(list[@"Produire.Network, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11"], @"Produire.Network.dll");
		System.Reflection.Assembly entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
		// Set before the engine is constructed on the next line.
		Produire.ScriptEngine.SetMessageNotifierName(@"Produire.CoreLibrary.WinFormMessageNotifier, Produire.WinControl, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdfd51753ea89a11");
		se = new Produire.ScriptEngine();
		se.ApplicationArguments = args;
		se.SetDreamer();
		se.SetInvokeControl();
		// The resource name matches the one rm reads from in the static constructor.
		se.LoadAppResource("WeldaLin.PApplication");
		// The script list is loaded from the entry assembly under the "WeldaLin" name.
		Produire.Parser.SourceUnit unit = Produire.Parser.SourceUnit.Load(entryAssembly, "WeldaLin"
			,new string[]{
			"WeldaLin.rdrx",
			"gui_main.rdrx",
			"gui_setting.rdrx",
			"module_general.rdrx",
			".._0_options.rdrx",
			".._0_sfx.rdrx",
			".._0_update_info.rdrx",
			"module_updator.rdrx",
			".._0_updatorCheck.rdrx",
			});
		// Runs the parsed scripts with the plugin manager that has all nine assemblies loaded.
		se.Run(unit, host);
	}
}
