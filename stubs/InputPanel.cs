/*
 * Stand-in for the handheld's soft keyboard (Microsoft.WindowsCE.Forms.InputPanel), which this
 * machine does not have. The forms only switch it on and off; here Enabled is kept and nothing is
 * shown.
 */
namespace Microsoft.WindowsCE.Forms
{
	public class InputPanel
	{
		public bool Enabled;
	}
}
