partial class MainClass
{
	/// <summary>
	/// Reports an exception that nothing else caught to the user, in a message box.
	/// </summary>
	static void HandleException(object _sender, System.UnhandledExceptionEventArgs _args)
	{
		System.Windows.Forms.MessageBox.Show(_args.ExceptionObject.ToString(), "WeldaLin", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
	}
}
