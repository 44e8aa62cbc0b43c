// Stand-in for the script runtime's Produire.WinControl: only the notifier the launchers name.
namespace Produire.CoreLibrary
{
	// The runtime's messages to the user go through this in a Windows Forms program; the stand-in
	// engine only names it.
	public class WinFormMessageNotifier { }
}
