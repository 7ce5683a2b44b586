// Stand-in for the car-PC front end's plug-in API (namespace centrafuse.Plugins): the host program is not here.
// It holds only what the plug-in calls. ConfigReader and LanguageReader read and write their XML files, CFPlugin is
// a real Form, and what the plug-in asks of the host is recorded in Host.Calls and printed.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace centrafuse.Plugins
{
	// The host's main window; the plug-in only hands it on.
	public interface ICFMain { }

	public enum CF_Dialogs { KEYBOARD }

	// The host's screens and system commands that the shipped mapping file and the start screen use.
	public enum CF_Actions { MAINMENU, AUDIO, VOLUMEUP, VOLUMEDOWN, NEXT, PREVIOUS }

	public delegate void CFSetupHandler(ref object value);

	public static class CFSetupButton
	{
		public const int One = 0;
	}

	// The host's side: its current screen, and the calls that the plug-in made to it.
	public static class Host
	{
		public static CF_Actions Action = CF_Actions.MAINMENU;
		public static string Location = "";
		public static readonly List<string> Calls = new List<string>();

		internal static void Record(string call)
		{
			lock (Calls)
				Calls.Add(call);
			Console.WriteLine("host: " + call);
		}
	}

	public static class CFTools
	{
		// The host's data folder: AppData in the folder that it runs in.
		public static string AppDataPath { get { return Path.Combine(Environment.CurrentDirectory, "AppData"); } }

		public static void writeError(string message) { Console.Error.WriteLine("error: " + message); }

		public static void writeError(string message, string stackTrace) { writeError(message + Environment.NewLine + stackTrace); }

		public static void writeLog(string module, string message) { Console.Error.WriteLine(module + ": " + message); }

		// Appends a time-stamped line to the file, making its folder.
		public static void writeModuleLog(string message, string file)
		{
			lock (typeof(CFTools))
			{
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + message + Environment.NewLine);
			}
		}
	}

	// Reads and writes the text at an XPath in an XML file.
	public class ConfigReader
	{
		private readonly string file;
		private readonly XmlDocument document = new XmlDocument();

		public ConfigReader(string file)
		{
			this.file = file;
			document.Load(file);
		}

		public string ReadField(string xpath)
		{
			lock (document)
			{
				XmlNode node = document.SelectSingleNode(xpath);
				return node == null ? "" : node.InnerText;
			}
		}

		public void WriteField(string xpath, string value)
		{
			lock (document)
			{
				document.SelectSingleNode(xpath).InnerText = value;
				document.Save(file);
			}
		}
	}

	public class LanguageReader : ConfigReader
	{
		public LanguageReader(string file) : base(file) { }
	}

	public class CFPlugin : Form
	{
		public class Parameters
		{
			public string pluginSkinPath;
			public string displayName;
		}

		public ICFMain MainForm;
		public ConfigReader pluginConfig;
		public LanguageReader pluginLang;
		public Parameters CF_params = new Parameters();
		public List<ListView> listviewArray = new List<ListView>();

		public virtual void CF_pluginInit() { }
		public virtual string CF_pluginDefaultConfig() { return ""; }
		public virtual void CF_localskinsetup() { }
		public virtual void CF_pluginClose() { Close(); }
		public virtual void CF_pluginShow() { Show(); }
		public virtual DialogResult CF_pluginShowSetup() { return DialogResult.Cancel; }
		public virtual void CF_pluginPause() { }
		public virtual void CF_pluginResume() { }
		public virtual void CF_pluginCommand(string command, string param1, string param2) { }
		public virtual string CF_pluginData(string command, string param) { return ""; }

		// Builds the section's labels and list views from the skin's view file, in place of those built before.
		public void CF3_initSection(string section)
		{
			XmlDocument view = new XmlDocument();
			view.Load(CF_params.pluginSkinPath + @"\view.xml");
			Controls.Clear();
			listviewArray.Clear();
			foreach (XmlElement element in view.SelectNodes("/view/section[@name='" + section + "']/*"))
			{
				Control control = new Label();
				if (element.Name == "listview")
				{
					ListView list = new ListView { View = View.Details, HeaderStyle = ColumnHeaderStyle.None };
					listviewArray.Add(list);
					control = list;
				}
				control.Name = element.GetAttribute("name");
				control.Bounds = (Rectangle)new RectangleConverter().ConvertFromInvariantString(element.GetAttribute("bounds"));
				if (control is ListView)
					((ListView)control).Columns.Add("", control.Width - 4);
				Controls.Add(control);
			}
			AutoSize = true;
		}

		public void CF_updateText(string name, string text)
		{
			foreach (Control control in Controls.Find(name, false))
				control.Text = text;
		}

		public int CF_getListViewID(string name)
		{
			return listviewArray.FindIndex(list => list.Name == name);
		}

		public CF_Actions CF_systemGetCurrentLocation(ref string location)
		{
			location = Host.Location;
			return Host.Action;
		}

		public void CF_systemCommand(CF_Actions action, params string[] parameters)
		{
			Host.Record("CF_systemCommand(" + action + (parameters.Length > 0 ? ", " + string.Join(", ", parameters) : "") + ")");
		}

		public void CF_changeSkin(string skin, bool night)
		{
			Host.Record("CF_changeSkin(" + skin + ", " + night + ")");
			CF_localskinsetup();
		}

		public void CF_navShowMenu()
		{
			Host.Record("CF_navShowMenu()");
		}

		// KEYBOARD: a modal text entry holding value; OK gives the typed text.
		public DialogResult CF_systemDisplayDialog(CF_Dialogs dialog, string title, string value, object param, out string resultText, out string resultValue, out object resultObject, object tag, bool option1, bool option2, bool option3, bool option4, bool option5, bool option6, int mode)
		{
			using (Form form = new Form { Name = dialog.ToString(), Text = title, ClientSize = new Size(300, 70) })
			{
				TextBox box = new TextBox { Text = value, Bounds = new Rectangle(10, 10, 280, 20) };
				Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(130, 40, 75, 23) };
				Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(215, 40, 75, 23) };
				form.Controls.AddRange(new Control[] { box, ok, cancel });
				form.AcceptButton = ok;
				form.CancelButton = cancel;
				DialogResult result = form.ShowDialog(this);
				resultText = resultValue = box.Text;
				resultObject = null;
				return result;
			}
		}
	}

	// The host's settings page: eight slots a page from CFSetupButton.One, an advanced switch, OK and Cancel.
	public class CFSetup : CFPlugin
	{
		private const int Slots = 8;
		public CFSetupHandler[] ButtonHandler = new CFSetupHandler[Slots];
		public string[] ButtonText = new string[Slots];
		public string[] ButtonValue = new string[Slots];
		private readonly Button[] slots = new Button[Slots];
		private readonly CheckBox advanced = new CheckBox { Name = "ADVANCED", Text = "Advanced", Bounds = new Rectangle(10, 285, 100, 23) };

		public virtual void CF_setupReadSettings(int currentpage, bool advanced) { }

		// One page is shown; scroll buttons are not drawn.
		public void CF_initSetup(int pages, int scrollAlign)
		{
			ClientSize = new Size(480, 320);
			Controls.Add(new Label { Name = "TITLE", Bounds = new Rectangle(10, 10, 460, 20) });
			for (int i = CFSetupButton.One; i < Slots; i++)
			{
				int slot = i;
				slots[i] = new Button { Name = "SLOT" + i, Bounds = new Rectangle(10, 35 + 30 * i, 460, 26), TextAlign = ContentAlignment.MiddleLeft };
				slots[i].Click += delegate { ClickSlot(slot); };
				Controls.Add(slots[i]);
			}
			Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(310, 285, 75, 23) };
			Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(395, 285, 75, 23) };
			Controls.AddRange(new Control[] { advanced, ok, cancel });
			AcceptButton = ok;
			CancelButton = cancel;
			advanced.CheckedChanged += delegate { ReadSettings(); };
			Load += delegate { ReadSettings(); };
		}

		private void ReadSettings()
		{
			CF_setupReadSettings(1, advanced.Checked);
			for (int i = CFSetupButton.One; i < Slots; i++)
				ShowSlot(i);
		}

		private void ShowSlot(int slot)
		{
			slots[slot].Text = ButtonText[slot] + "   " + ButtonValue[slot];
		}

		// A slot holding True or False passes the new setting; any other passes the slot's index.
		private void ClickSlot(int slot)
		{
			if (ButtonHandler[slot] == null)
				return;
			bool setting;
			object value = bool.TryParse(ButtonValue[slot], out setting) ? (object)!setting : slot;
			ButtonHandler[slot](ref value);
			if (value is bool)
				ButtonValue[slot] = value.ToString();
			ShowSlot(slot);
		}
	}
}

namespace centrafuse.Plugins.CFControls
{
	// A list view's row: its text, and the value it stands for.
	public class CFListViewItem : ListViewItem
	{
		public CFListViewItem(string text, string value) : base(text) { Tag = value; }
	}
}
