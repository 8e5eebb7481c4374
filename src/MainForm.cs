using System.Windows.Forms;

namespace TinyDiskRemover
{


/// <summary>
/// The main window: one button per disk present; clicking a button ejects that disk.
/// </summary>
class MainForm : Form
{
	FlowLayoutPanel _panel = new FlowLayoutPanel();

	/// <summary>
	/// Builds the window and lists the disks.
	/// </summary>
	public MainForm()
	{
		Text = "Tiny Disk Remover";
		_panel.Dock = DockStyle.Fill;
		_panel.FlowDirection = FlowDirection.TopDown;
		Controls.Add(_panel);
		ListDisks();
	}

	/// <summary>
	/// Replaces the buttons with one per disk present, in the order that DiskCore lists them.
	/// </summary>
	void ListDisks()
	{
		_panel.Controls.Clear();
		DiskCore core = new DiskCore();
		try
		{
			foreach (DiskCore.DevInfo info in core.Get())
			{
				Button button = new Button();
				// The friendly name, or the description where the disk has none.
				button.Text = info.FriendlyName ?? info.Description;
				button.AutoSize = true;
				button.Click += delegate { DiskCore.Eject(info.devInst); ListDisks(); };
				_panel.Controls.Add(button);
			}
		}
		finally
		{
			core.Dispose();
		}
	}

	/// <summary>
	/// Lists the disks again when the system reports that devices came or went.
	/// </summary>
	protected override void WndProc(ref Message m)
	{
		if (m.Msg == DiskCore.WM_DEVICECHANGE)
			ListDisks();
		base.WndProc(ref m);
	}
}

}
