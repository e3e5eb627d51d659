using System.Windows.Forms;

namespace Licensing
{
	internal partial class LicenseKeyProvider
	{
		// The bit NextRandomBit reads next; 1 means the current word is used up.
		private uint xorBitMask = 1;

		/// <summary>
		/// The modal notice the failure handlers show before the host is shut down.
		/// </summary>
		internal static void ShowMessage(string text)
		{
			MessageBox.Show(text);
		}
	}
}
