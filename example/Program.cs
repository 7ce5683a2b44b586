// The host's part, and no more: creates the plug-in, starts and shows it, and takes typed commands, one a line.
using System;
using System.Threading;
using System.Windows.Forms;
using centrafuse.Plugins;
using TDx.TDxInput;

static class Program
{
	/// <summary>
	/// The window runs on the main thread; a background thread reads the console, so commands that
	/// touch the form go through Invoke or BeginInvoke.
	/// </summary>
	static void Main()
	{
		var plugin = new ThreeDConnexion.ThreeDConnexion();
		plugin.CF_pluginInit();
		plugin.CF_pluginShow();
		new Thread(() =>
		{
			string line;
			// Ends at end of input or at "quit" with spaces around it.
			while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
			{
				// Empty words from repeated spaces are dropped. A missing word or bad number
				// throws, and the error is printed and reading goes on.
				try { Run(plugin, line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)); }
				catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
			}
			// CF_pluginClose runs on the window's thread, which created the form.
			plugin.Invoke((Action)plugin.CF_pluginClose);
		}) { IsBackground = true }.Start();
		Application.Run(plugin);
	}

	static void Run(ThreeDConnexion.ThreeDConnexion plugin, string[] words)
	{
		// An empty line selects "" and prints the help.
		switch (words.Length == 0 ? "" : words[0])
		{
			case "move":
				// Called straight from the reading thread. For example, "move 0 20 0 0 0 0" pushes
				// Y.
				Driver.Move(double.Parse(words[1]), double.Parse(words[2]), double.Parse(words[3]), double.Parse(words[4]), double.Parse(words[5]), double.Parse(words[6]));
				break;
			case "press":
			case "release":
				Driver.Key(int.Parse(words[1]), words[0] == "press");
				break;
			case "goto":
				// The action name must match a CF_Actions member exactly; the location defaults to
				// "".
				Host.Action = (CF_Actions)Enum.Parse(typeof(CF_Actions), words[1]);
				Host.Location = words.Length > 2 ? words[2] : "";
				break;
			case "setup":
				// BeginInvoke does not wait for the modal setup page, so commands can still be
				// typed while it is open.
				plugin.BeginInvoke((Action)(() => Console.WriteLine(plugin.CF_pluginShowSetup() + ", display name: " + plugin.CF_params.displayName)));
				break;
			case "pause":
				plugin.Invoke((Action)plugin.CF_pluginPause);
				break;
			case "resume":
				plugin.Invoke((Action)plugin.CF_pluginResume);
				break;
			case "command":
				plugin.Invoke((Action)(() => plugin.CF_pluginCommand(words[1], words[2], words[3])));
				break;
			case "data":
				plugin.Invoke((Action)(() => Console.WriteLine("data: \"" + plugin.CF_pluginData(words[1], words[2]) + "\"")));
				break;
			case "show":
				plugin.Invoke((Action)(() =>
				{
					// Only labels and list view rows are printed; other controls are skipped.
					foreach (Control control in plugin.Controls)
					{
						if (control is Label)
							Console.WriteLine(control.Name + ": " + control.Text);
						else if (control is ListView)
							foreach (ListViewItem row in ((ListView)control).Items)
								Console.WriteLine(control.Name + ": " + row.Text);
					}
				}));
				break;
			default:
				Console.WriteLine("commands: move TX TY TZ RX RY RZ, press N, release N, goto ACTION [LOCATION], setup, pause, resume, command C P1 P2, data C P, show, quit");
				break;
		}
	}
}
