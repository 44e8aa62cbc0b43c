// Stand-in for the script runtime's Produire.CoreLibrary: only the sound the pack-file plug-in
// returns.
namespace Produire.CoreLibrary
{
	// A sound held in memory, as the bytes of a wave file.
	public class WaveSoundFile
	{
		readonly byte[] data;

		public WaveSoundFile(byte[] data)
		{
			this.data = data;
		}
	}
}
