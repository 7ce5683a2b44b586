/*
 * Each test runs the plug-in inside the test process and checks what it does. The constructor
 * resets the config, the log, the recorded host calls and the host's current screen, and a test
 * then calls Start or StartWith. Most tests drive the controller through Driver, then check the
 * calls in Host.Calls, the label texts, the top row of the log list or the log file. WaitFor and
 * Pump process the window's messages on the test thread. Drive runs steps while a modal setup page
 * is open, and Dispose undoes the test's changes to shared state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using centrafuse.Plugins;
using TDx.TDxInput;
using Xunit;

// Each test starts the plug-in as the host does, in the build's output folder, and ends with the controller at rest.
public class PluginTests : IDisposable
{
	/// <summary>
	/// Relative to the current directory, which the constructor sets to the build's output folder.
	/// </summary>
	private const string Folder = "plugins/Connexion/";
	private const string Log = "AppData/Plugins/Connexion/3DConnexion.log";
	/// <summary>
	/// Read once, before any test runs setup; Dispose writes it back, so a display name that a
	/// setup test saves does not reach the next test.
	/// </summary>
	private static readonly string Language = File.ReadAllText(Folder + "Languages/English.xml");
	private ThreeDConnexion.ThreeDConnexion plugin;

	public PluginTests()
	{
		// CFTools.AppDataPath is also built from the current directory, so the log path resolves
		// under the output folder too.
		Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
		// With no config.xml, Start has to create the default one that
		// StartMakesDefaultConfigAndConnectsTheDevice checks.
		File.Delete(Folder + "config.xml");
		File.Delete(Log);
		// Takes the same lock as Host.Record and Count.
		lock (Host.Calls)
			Host.Calls.Clear();
		Host.Action = CF_Actions.MAINMENU;
		Host.Location = "";
	}

	public void Dispose()
	{
		// Sends a rest reading and releases both buttons to this test's device before the driver's
		// list is emptied, so the next plug-in is the only device left.
		Driver.Move(0, 0, 0, 0, 0, 0);
		Driver.Key(1, false);
		Driver.Key(2, false);
		Driver.Devices.Clear();
		if (plugin != null)
			plugin.CF_pluginClose();
		File.WriteAllText(Folder + "Languages/English.xml", Language);
	}

	private void Start()
	{
		// Same order as the host: init, then show.
		plugin = new ThreeDConnexion.ThreeDConnexion();
		plugin.CF_pluginInit();
		plugin.CF_pluginShow();
	}

	// Starts with a mapping file of these pages, in a skin of its own.
	private void StartWith(string mapping)
	{
		// The copied Clean view gives the test skin its labels and log list, and the config
		// selects that skin, so the mapping written here is the one loaded.
		Directory.CreateDirectory(Folder + "Skins/Test");
		File.Copy(Folder + "Skins/Clean/view.xml", Folder + "Skins/Test/view.xml", true);
		File.WriteAllText(Folder + "Skins/Test/3DConnexion.xml", "<connexion xmlns='urn:3dconnexion-schema'>" + mapping + "</connexion>");
		File.WriteAllText(Folder + "config.xml", "<APPCONFIG><SKIN>Test</SKIN><APPLANG>English</APPLANG><LOGEVENTS>True</LOGEVENTS><LOGVERBOSE>False</LOGVERBOSE></APPCONFIG>");
		Start();
	}

	// Runs the window's messages until the condition holds or the time is up.
	private static bool WaitFor(Func<bool> condition, int milliseconds = 3000)
	{
		Stopwatch watch = Stopwatch.StartNew();
		while (!condition() && watch.ElapsedMilliseconds < milliseconds)
		{
			// The plug-in window was created on this thread, so its posted calls and Forms timers
			// run only while messages are processed here.
			Application.DoEvents();
			Thread.Sleep(20);
		}
		// Checked once more after time runs out, so the result reflects the final state.
		return condition();
	}

	/// <summary>
	/// The condition never holds, so this always processes messages for the full time.
	/// </summary>
	private static void Pump(int milliseconds) { WaitFor(() => false, milliseconds); }

	/// <summary>
	/// Counts exact matches only: "CF_systemCommand(VOLUMEUP)" does not count
	/// "CF_systemCommand(VOLUMEUP, 1, 2)".
	/// </summary>
	private static int Count(string call)
	{
		lock (Host.Calls)
			return Host.Calls.Count(c => c == call);
	}

	private string Text(string name) { return plugin.Controls[name].Text; }

	private string TopRow()
	{
		ListView log = (ListView)plugin.Controls["logView"];
		return log.Items.Count == 0 ? "" : log.Items[0].Text;
	}

	// Runs the steps on the window's thread, one a tick, while the host's dialogs are open; each outside the tick,
	// so that a dialog that a step opens does not hold the timer.
	private static void Drive(params Action[] steps)
	{
		Queue<Action> queue = new Queue<Action>(steps);
		// A Forms timer ticks on this thread, and its ticks are processed by the modal loop of
		// whatever dialog is open.
		System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
		timer.Tick += delegate
		{
			// The tick after the last step disposes the timer, so six steps take about 1.4 s.
			if (queue.Count == 0)
				timer.Dispose();
			else
				Application.OpenForms[0].BeginInvoke(queue.Dequeue());
		};
		timer.Start();
	}

	/// <summary>
	/// Throws unless exactly one setup page is open.
	/// </summary>
	private static Form SetupPage() { return Application.OpenForms.OfType<ThreeDConnexion.Setup>().Single(); }

	private static Button Slot(int slot) { return (Button)SetupPage().Controls["SLOT" + slot]; }

	/// <summary>
	/// ShowSlot writes text, three spaces and value, so trimming turns a slot with neither into "".
	/// </summary>
	private static string[] Slots() { return Enumerable.Range(0, 8).Select(slot => Slot(slot).Text.Trim()).ToArray(); }

	// Types the text in the host's keyboard dialog, and closes it with OK or Cancel.
	private static void Type(string text, bool ok)
	{
		// Found by name: CF_systemDisplayDialog names its form after the dialog, KEYBOARD.
		Form keyboard = Application.OpenForms["KEYBOARD"];
		keyboard.Controls.OfType<TextBox>().Single().Text = text;
		(ok ? keyboard.AcceptButton : keyboard.CancelButton).PerformClick();
	}

	private static string LogText() { return File.Exists(Log) ? File.ReadAllText(Log) : ""; }

	/// <summary>
	/// Both buttons carry a DialogResult, so a click closes the modal dialog with that result.
	/// </summary>
	[Fact]
	public void StartMakesDefaultConfigAndConnectsTheDevice()
	{
		Start();

		ConfigReader config = new ConfigReader(Folder + "config.xml");
		Assert.Equal("Clean", config.ReadField("/APPCONFIG/SKIN"));
		Assert.Equal("English", config.ReadField("/APPCONFIG/APPLANG"));
		Assert.Equal("True", config.ReadField("/APPCONFIG/LOGEVENTS"));
		Assert.Equal("False", config.ReadField("/APPCONFIG/LOGVERBOSE"));
		Assert.Equal("3D Motion", plugin.CF_params.displayName);
		Assert.Equal("6", Text("LblDeviceType"));
		// The log row is waited for rather than read at once.
		Assert.True(WaitFor(() => TopRow() == "New Page Configuration : default configuration"));
		Assert.DoesNotContain("Validation error", LogText());
	}

	[Fact]
	public void MappingFileOutsideTheSchemaIsLoggedAndStillLoads()
	{
		// The extra bogus element is outside the schema; the action still fires, and the error is
		// logged.
		StartWith("<page><action direction='PANUP' command='SYSTEMCOMMAND' actionvalue='VOLUMEUP'><minvalue>0</minvalue><bogus/></action></page>");

		Driver.Move(0, 20, 0, 0, 0, 0);

		Assert.True(WaitFor(() => Count("CF_systemCommand(VOLUMEUP)") == 1));
		Assert.Contains("Validation error", LogText());
	}

	[Fact]
	public void ReadingShowsOnTheLabels()
	{
		Start();

		// Rotation (0, 0, -30) reaches the device as axis (0, 0, -1) with angle 30, and the labels
		// show -30.00 for Z.
		Driver.Move(5, -25, 1.5, 0, 0, -30);

		Assert.Equal("5.00", Text("LblTranslationX"));
		Assert.Equal("-25.00", Text("LblTranslationY"));
		Assert.Equal("1.50", Text("LblTranslationZ"));
		Assert.Equal("0.00", Text("LblRotationX"));
		Assert.Equal("0.00", Text("LblRotationY"));
		Assert.Equal("-30.00", Text("LblRotationZ"));
	}

	[Fact]
	public void ButtonsHoldAndRelease()
	{
		Start();

		// The press asks for the menu, but the key label only changes on release; key 3, beyond
		// the device's two keys, still changes the skin.
		Driver.Key(1, true);
		Assert.True(WaitFor(() => Count("CF_navShowMenu()") == 1));
		Assert.Equal("", Text("LblKeyDown"));
		Driver.Key(1, false);
		Assert.Equal("1", Text("LblKeyDown"));
		Driver.Key(3, true);
		Assert.True(WaitFor(() => Count("CF_changeSkin(Clean, True)") == 1));
		Pump(300);
		Assert.Equal(1, Count("CF_navShowMenu()"));
	}

	[Fact]
	public void HostCallsAreLoggedAndDataAnswersEmpty()
	{
		Start();

		plugin.CF_pluginPause();
		plugin.CF_pluginResume();
		plugin.CF_pluginCommand("next", "a", "b");

		Assert.Equal("", plugin.CF_pluginData("track", "1"));
		string log = LogText();
		Assert.Contains("CF_pluginPause", log);
		Assert.Contains("CF_pluginResume", log);
		Assert.Contains("CF_pluginCommand: next a, b", log);
		Assert.Contains("CF_pluginData: track 1", log);
	}

	[Theory]
	[InlineData("", 10)]
	[InlineData("<deadband>30</deadband>", 30)]
	public void AxisBeyondTheDeadbandHoldsItsDirectionOnBothSigns(string deadband, double limit)
	{
		// InlineData "" leaves the default deadband of 10. A reading exactly at the limit fires
		// nothing; limit + 1 does, for example rz = 11 gives VOLUMEUP and rz = -11 gives
		// VOLUMEDOWN.
		StartWith(deadband + "<page><action direction='ROLLLEFT' command='SYSTEMCOMMAND' actionvalue='VOLUMEUP'><minvalue>0</minvalue></action>"
			+ "<action direction='ROLLRIGHT' command='SYSTEMCOMMAND' actionvalue='VOLUMEDOWN'><minvalue>0</minvalue></action></page>");

		Driver.Move(0, 0, 0, 0, 0, limit);
		Driver.Move(0, 0, 0, 0, 0, -limit);
		Pump(400);
		Assert.Empty(Host.Calls);

		Driver.Move(0, 0, 0, 0, 0, limit + 1);
		Assert.True(WaitFor(() => Count("CF_systemCommand(VOLUMEUP)") == 1));
		Driver.Move(0, 0, 0, 0, 0, -limit - 1);
		Assert.True(WaitFor(() => Count("CF_systemCommand(VOLUMEDOWN)") == 1));
	}

	[Fact]
	public void ActionNeedsMoreThanItsMinvalue()
	{
		Start();

		// In the default mapping, tx = 50 fires nothing and 51 fires AUDIO.
		Driver.Move(50, 0, 0, 0, 0, 0);
		Pump(400);
		Assert.Empty(Host.Calls);

		Driver.Move(51, 0, 0, 0, 0, 0);
		Assert.True(WaitFor(() => Count("CF_systemCommand(AUDIO, Audio)") == 1));
	}

	[Fact]
	public void HeldActionFiresAtPressThenAfterInitialThenEveryPeriodicInterval()
	{
		Start();

		// SPINLEFT: 1 s, then every 0.5 s; PANRIGHT has no periodic interval and fires once.
		Driver.Move(60, 0, 0, 0, 30, 0);
		// SPINLEFT fires at the press, then at 1.0, 1.5 and 2.0 s, so 2.3 s gives 4; the range
		// allows for timer slack.
		Pump(800);
		Assert.Equal(1, Count("CF_systemCommand(VOLUMEUP)"));
		Pump(1500);
		Assert.InRange(Count("CF_systemCommand(VOLUMEUP)"), 3, 4);
		Assert.Equal(1, Count("CF_systemCommand(AUDIO, Audio)"));
	}

	[Fact]
	public void ScreenPageComesFirstAndPageSwitchSuppressesHeldActions()
	{
		Start();
		Driver.Move(60, 0, 0, 0, 0, 0);
		Assert.True(WaitFor(() => Count("CF_systemCommand(AUDIO, Audio)") == 1));

		// The host's screen changes while tx = 60 is held: the AUDIO page loads but does not fire
		// NEXT until the axis has returned to rest and moved out again.
		Host.Action = CF_Actions.AUDIO;
		Host.Location = "Audio";
		Assert.True(WaitFor(() => TopRow() == "New Page Configuration : 'AUDIO' - 'Audio'"));
		Pump(300);
		Assert.Equal(0, Count("CF_systemCommand(NEXT)"));

		Driver.Move(0, 0, 0, 0, 0, 0);
		Pump(300);
		Driver.Move(60, 0, 0, 0, 0, 0);
		Assert.True(WaitFor(() => Count("CF_systemCommand(NEXT)") == 1));
		Assert.Equal(1, Count("CF_systemCommand(AUDIO, Audio)"));
	}

	[Fact]
	public void ActionsReachTheHost()
	{
		Start();

		Driver.Move(0, -60, 0, 0, 0, 0);
		// The WaitFor result is ignored so that the Assert reports the actual cursor position.
		WaitFor(() => Cursor.Position == new Point(200, 150));
		Assert.Equal(new Point(200, 150), Cursor.Position);

		// KEYBOARD presses the keys in the window that has the focus.
		TextBox box = new TextBox();
		List<Keys> pressed = new List<Keys>();
		box.KeyDown += (sender, e) => pressed.Add(e.KeyCode);
		plugin.Controls.Add(box);
		// xdotool gives the plug-in window the input focus, so the injected key reaches the box.
		Process.Start("xdotool", "windowfocus --sync " + plugin.Handle).WaitForExit();
		box.Focus();
		Pump(300);
		Driver.Move(0, 0, -60, 0, 0, 0);
		WaitFor(() => pressed.Count > 0);
		Assert.Equal(Keys.Enter, Assert.Single(pressed));
		Assert.Equal("Injected Keys '{ENTER}'", TopRow());

		// The skin change waits for the window's thread.
		Driver.Move(0, 0, 0, 0, 0, 0);
		Driver.Key(2, true);
		// Sleep keeps this thread from processing messages, so a zero count shows that the skin
		// change waits for the window's thread; the WaitFor after it lets the change run.
		Thread.Sleep(500);
		Assert.Equal(0, Count("CF_changeSkin(Clean, True)"));
		Assert.True(WaitFor(() => Count("CF_changeSkin(Clean, True)") == 1));
		Assert.True(WaitFor(() => TopRow() == "Changed Skin To 'Clean' night: 'True'"));
	}

	[Fact]
	public void BadActionIsLoggedAndTheOthersStillRun()
	{
		// The BOGUS action fails and is logged, and the second action on the same direction still
		// sends its two params.
		StartWith("<page><action direction='PANUP' command='BOGUS'><minvalue>0</minvalue></action>"
			+ "<action direction='PANUP' command='SYSTEMCOMMAND' actionvalue='VOLUMEUP'><minvalue>0</minvalue><param>1</param><param>2</param></action></page>");

		Driver.Move(0, 20, 0, 0, 0, 0);

		Assert.True(WaitFor(() => Count("CF_systemCommand(VOLUMEUP, 1, 2)") == 1));
		Assert.Contains("BOGUS", LogText());
	}

	[Fact]
	public void LogLevelsFollowTheirSettings()
	{
		Start();
		Driver.Move(0, 0, 0, 0, 0, 0);
		plugin.CF_pluginPause();
		Assert.Contains("CF_pluginPause", LogText());
		Assert.DoesNotContain("Deadband:", LogText());

		// Written through the plug-in's own reader, so the new levels take effect without a
		// restart.
		plugin.pluginConfig.WriteField("/APPCONFIG/LOGEVENTS", "False");
		plugin.pluginConfig.WriteField("/APPCONFIG/LOGVERBOSE", "True");
		Driver.Move(0, 0, 0, 0, 0, 0);
		plugin.CF_pluginResume();
		Assert.Contains("Deadband:  10", LogText());
		Assert.DoesNotContain("CF_pluginResume", LogText());
	}

	[Fact]
	public void SetupShowsTheSlotsOfEachModeAndSavesALogSwitch()
	{
		Start();
		string[] basic = null, advanced = null, toggled = null;
		StringWriter errors = new StringWriter();
		TextWriter standardError = Console.Error;
		// Console.Error is captured so the test can check that the settings read reported no
		// error.
		Console.SetError(errors);
		// Steps: read the basic slots, switch to advanced, read again, toggle Log Events, read,
		// then OK.
		Drive(
			() => basic = Slots(),
			() => ((CheckBox)SetupPage().Controls["ADVANCED"]).Checked = true,
			() => advanced = Slots(),
			() => Slot(4).PerformClick(),
			() => toggled = Slots(),
			() => SetupPage().AcceptButton.PerformClick());

		// Blocks in the setup page's modal loop, which runs the Drive steps.
		Assert.Equal(DialogResult.OK, plugin.CF_pluginShowSetup());
		Console.SetError(standardError);
		Assert.DoesNotContain("CF_setupReadSettings", errors.ToString());
		Assert.Equal(new[] { "Display Name   3D Motion", "", "", "", "", "", "", "" }, basic);
		Assert.Equal(new[] { "Display Name   3D Motion", "", "", "", "Log Events   True", "Log Verbose   False", "", "" }, advanced);
		// Log Events held "True", so the click passes false, and the slot and config.xml both show
		// False.
		Assert.Equal("Log Events   False", toggled[4]);
		Assert.Equal("False", new ConfigReader(Folder + "config.xml").ReadField("/APPCONFIG/LOGEVENTS"));
	}

	[Fact]
	public void DisplayNameIsSavedOnOkAndKeptOnCancel()
	{
		Start();
		// Display Name holds no bool, so the slot passes its index, and the keyboard dialog opens
		// in a later step.
		Drive(() => Slot(0).PerformClick(), () => Type("Knob", true), () => SetupPage().AcceptButton.PerformClick());
		Assert.Equal(DialogResult.OK, plugin.CF_pluginShowSetup());
		Assert.Equal("Knob", plugin.CF_params.displayName);

		string[] shown = null;
		// Cancel keeps the saved name: the slot still shows Knob, and English.xml holds it.
		Drive(() => Slot(0).PerformClick(), () => Type("Dial", false), () => shown = Slots(), () => SetupPage().AcceptButton.PerformClick());
		Assert.Equal(DialogResult.OK, plugin.CF_pluginShowSetup());
		Assert.Equal("Display Name   Knob", shown[0]);
		Assert.Equal("Knob", plugin.CF_params.displayName);
		Assert.Equal("Knob", new LanguageReader(Folder + "Languages/English.xml").ReadField("/APPLANG/CONNEXION/DISPLAYNAME"));
	}
}
