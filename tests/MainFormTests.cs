using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TinyDiskRemover
{


/// <summary>
/// Tests of both jobs through the setupapi stand-in, each on a disk list of its own.
/// </summary>
public class MainFormTests
{
	static readonly string[] Disks =
	{
		"101\t1\tUSB Flash Disk\tDisk drive",
		"102\t2\tCard Reader\tDisk drive",
		"103\t3\t\tPortable drive",
	};

	/// <summary>
	/// Writes a new disk list in the temp folder and points TINYDISK_DISKS at it.
	/// </summary>
	static string WriteDisks(params string[] lines)
	{
		string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		File.WriteAllLines(path, lines);
		Environment.SetEnvironmentVariable("TINYDISK_DISKS", path);
		return path;
	}

	/// <summary>
	/// The texts of the window's disk buttons, top to bottom.
	/// </summary>
	static string[] Buttons(MainForm form)
	{
		return form.Controls[0].Controls.Cast<Control>().Select(c => c.Text).ToArray();
	}

	[Fact]
	public void ListsOneButtonPerDisk()
	{
		WriteDisks(Disks);
		// The stand-in refuses a struct whose cbSize is not its size in this process, as Windows does.
		using (MainForm form = new MainForm())
			Assert.Equal(new[] { "USB Flash Disk", "Card Reader", "Portable drive" }, Buttons(form));
	}

	[Fact]
	public void ClickEjectsThatDiskAndListsAgain()
	{
		string path = WriteDisks(Disks);
		using (MainForm form = new MainForm())
		{
			form.Show();
			((Button)form.Controls[0].Controls[1]).PerformClick();
			Assert.Equal(new[] { Disks[0], Disks[2] }, File.ReadAllLines(path));
			Assert.Equal(new[] { "USB Flash Disk", "Portable drive" }, Buttons(form));
		}
	}

	[Fact]
	public void DiskCoreThrowsOnSystemErrors()
	{
		WriteDisks("101\t1\t" + new string('x', 1024) + "\tDisk drive");
		DiskCore core = new DiskCore();
		try
		{
			Assert.Equal(DiskCore.ERROR_INSUFFICIENT_BUFFER, Assert.Throws<Win32Exception>(() => core.Get()).NativeErrorCode);
		}
		finally
		{
			core.Dispose();
		}

		Environment.SetEnvironmentVariable("TINYDISK_DISKS", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
		// ERROR_FILE_NOT_FOUND, not a last error left over from an earlier call.
		Assert.Equal(2, Assert.Throws<Win32Exception>(() => new DiskCore()).NativeErrorCode);
	}
}

}
