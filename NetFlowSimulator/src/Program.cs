/*
 * Runs the Sender window as the application's main form.
 */
using System;
using System.Windows.Forms;

namespace NetFlowSimulator
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new Sender());
		}
	}
}
