using System;
using System.Windows.Forms;

namespace TinyDiskRemover
{


/// <summary>
/// Starts the program.
/// </summary>
static class Program
{
	/// <summary>
	/// Runs the main window.
	/// </summary>
	[STAThread]
	static void Main()
	{
		Application.Run(new MainForm());
	}
}

}
