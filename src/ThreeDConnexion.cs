/*
 * Turns motion and button input from a 3Dconnexion device into Centrafuse actions described in an
 * XML file inside the current skin folder. The sensor and key handlers write a magnitude per
 * direction into currentValues, guarded by a lock on the plugin object. A System.Threading.Timer
 * created in CF_localskinsetup calls processInputs. That method picks the page element for the
 * current Centrafuse location and selects the action elements whose minvalue lies below the
 * current magnitude. It then decides from first- and last-triggered stamps stored in the XML
 * document whether each action fires, and ProcessAction carries the chosen ones out.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using System.Text;
using centrafuse.Plugins;
using TDxInput = TDx.TDxInput;
using System.Globalization;
using System.Threading;

namespace ThreeDConnexion
{
	public class ThreeDConnexion : CFPlugin
	{
		#region Imports
		/// <summary>
		/// Flag values for mouse_event; the MOUSE command uses the left pair to click.
		/// </summary>
		private const int MOUSEEVENTF_LEFTDOWN = 0x00000002;
		private const int MOUSEEVENTF_LEFTUP = 0x00000004 ;
		private const int MOUSEEVENTF_RIGHTDOWN = 0x00000008  ;
		private const int MOUSEEVENTF_RIGHTUP = 0x00000010;
		/// <summary>
		/// SetCursorPos takes absolute screen coordinates, and mouse_event with zero offsets then
		/// clicks wherever the cursor is, so the MOUSE command calls them in that order.
		/// </summary>
		[System.Runtime.InteropServices.DllImport ("user32.dll", CharSet=System.Runtime.InteropServices.CharSet.Auto, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		public static extern void mouse_event(int dwFlags, int dx, int dy, int cButtons, int dwExtraInfo);
		[System.Runtime.InteropServices.DllImport("user32")] 
		public static extern int  SetCursorPos( 
			int  x,         // horizontal position
			int  y);       // vertical position 
		#endregion 

		#region variable declaration
		/// <summary>
		/// Names must match a config action's command attribute exactly, because ProcessAction
		/// parses it with a case-sensitive Enum.Parse.
		/// </summary>
		private enum CommandType
		{
			KEYBOARD,
			SYSTEMCOMMAND,
			CHANGESKIN,
			MOUSE,
			NAV

		};
		/// <summary>
		/// ToString of each value goes into the direction XPath test, so these names are the
		/// strings a config's direction attribute must use. Opposite pairs hold positive
		/// magnitudes, and a sensor event sets at most one of each pair.
		/// </summary>
		private enum Direction
		{
			PANDOWN,
			PANUP,
			PANLEFT,
			PANRIGHT,
			PANFORWARD,
			PANBACK,
			TILTBACK,
			TILTFORWARD,
			SPINLEFT ,
			SPINRIGHT,
			ROLLLEFT ,
			ROLLRIGHT ,
			BUTTON1,
			BUTTON2
		};
		/// <summary>
		/// Parsed from the text of a NAV action's cn:navcommand element.
		/// </summary>
		enum NAVCOMMAND
		{
			SHOWMENU

		}
		private delegate void SetDeviceTextCallback();
		private delegate void SetKeyTextCallback(int keyCode);
		private delegate void SetMotionTextCallback();
		/// <summary>
		/// Set in CF_pluginInit, with all event handlers attached before Connect is called.
		/// </summary>
		private TDxInput.Sensor sensor;
		private TDxInput.Keyboard keyboard;
		private TDxInput.Device device;
		private DateTime lastUpdate;
		private XmlDocument ConnexionConfig;
		private XmlNamespaceManager nm;
		/// <summary>
		/// WriteLog sends both level 0 and level 1 entries to this file.
		/// </summary>
		public static string LogFilePath = CFTools.AppDataPath + "\\Plugins\\Connexion\\3DConnexion.log"; 
		/// <summary>
		/// Created once by CF_localskinsetup and disposed in CF_pluginClose.
		/// </summary>
		private System.Threading.Timer processInputsTimer;
		/// <summary>
		/// Buttons currently held, each at 100; copied into currentValues on every sensor event so
		/// a held button survives the clear there.
		/// </summary>
		private System.Collections.Generic.Dictionary<Direction,double> keys = new System.Collections.Generic.Dictionary<Direction,double>();
		/// <summary>
		/// Page element chosen on the last tick, compared by reference to spot a page change.
		/// </summary>
		private XmlNode CurrentPage = null;
		/// <summary>
		/// Action elements that matched on the previous tick; a matching node absent here counts as
		/// a fresh detection and fires at once.
		/// </summary>
		private System.Collections.Generic.List<XmlNode> previousNodes = new System.Collections.Generic.List<XmlNode>();
		/// <summary>
		/// 0 when idle, 1 while processInputs runs; swapped with Interlocked so overlapping timer
		/// callbacks skip instead of running together.
		/// </summary>
		private int processingInputs = 0;
		/// <summary>
		/// Magnitude per direction from the latest sensor event plus held buttons, read by
		/// processInputs; every reader and writer locks on this object.
		/// </summary>
		private System.Collections.Generic.Dictionary<Direction,double> currentValues = new System.Collections.Generic.Dictionary<Direction, double>();
		
		// 3DConnexion vars
		private const string PluginName = "Connexion";
		private const string PluginPath = @"plugins\Connexion\";
		private const string PluginPathSkins = @"plugins\Connexion\Skins\";
		private const string PluginPathLanguages = @"plugins\Connexion\Languages\";
		private const string PluginPathIcons = @"plugins\Connexion\Icons\";
		private const string ConfigurationFile = "config.xml";
		private const string LogFile = "3DConnexion.log";
		private const int ImageFolderIndex = 0;
		private const int ImageEmptyIndex = 1;

		#endregion
		#region Initialization
		
		public ThreeDConnexion()
		{
		}

		/// <summary>
		/// SKIN and APPLANG choose the skin folder and language file in CF_pluginInit; LOGEVENTS
		/// and LOGVERBOSE gate WriteLog levels 0 and 1.
		/// </summary>
		public override string CF_pluginDefaultConfig()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("<APPCONFIG>\r\n");
			sb.Append("   <SKIN>Clean</SKIN>\r\n");
			sb.Append("   <APPLANG>English</APPLANG>\r\n");
			sb.Append("   <LOGEVENTS>True</LOGEVENTS>\r\n");
			sb.Append("   <LOGVERBOSE>False</LOGVERBOSE>\r\n");
			sb.Append("</APPCONFIG>");

			return sb.ToString();
		}

		public override void CF_pluginInit()
		{
			try
			{
				try
				{
					// CreateNew leaves a config.xml that is there as it is.
					using (System.IO.StreamWriter writer = new System.IO.StreamWriter(new System.IO.FileStream(PluginPath + ConfigurationFile, System.IO.FileMode.CreateNew)))
						writer.Write(CF_pluginDefaultConfig());
				}
				catch (System.IO.IOException)
				{
				}
				// Order matters: the language file name and skin path both come from this config,
				// and CF_localskinsetup loads the action XML from the skin path set just below.
				this.pluginConfig = new ConfigReader(PluginPath + ConfigurationFile);
				this.pluginLang = new LanguageReader(PluginPathLanguages + this.pluginConfig.ReadField("/APPCONFIG/APPLANG") + ".xml");
				CF_params.pluginSkinPath = PluginPathSkins + this.pluginConfig.ReadField("/APPCONFIG/SKIN");
				LoadSettings();
				CF_localskinsetup();

				// If anything from here on throws, the timer is already running but no sensor or
				// key handler feeds currentValues, so no action ever matches.
				this.device = new TDxInput.Device();
				this.sensor = this.device.Sensor;
				this.keyboard = this.device.Keyboard;
				this.sensor.SensorInput += sensor_SensorInput;
				this.keyboard.KeyDown += keyboard_KeyDown;
				this.keyboard.KeyUp += keyboard_KeyUp;
				this.device.DeviceChange += device_DeviceChange;
				this.device.Connect();
			}
			catch (Exception ex)
			{
				CFTools.writeError(ex.Message, ex.StackTrace);
			}
		}
		#endregion
		#region 3DConnexion Initilaization Subs
		private void SetDeviceText()
		{
			CF_updateText("LblDeviceType", this.device.Type.ToString(CultureInfo.InvariantCulture));
		}
		/// <summary>
		/// Timer callback. Each pass resolves the page, collects the matching actions, fires those
		/// that are due, then stores the matched set as previousNodes.
		/// </summary>
		private void processInputs(object state)
		{
			string locationName = null;
			if (Interlocked.CompareExchange(ref processingInputs, 1, 0) == 0)
				try
				{
					System.Collections.Generic.List<XmlNode> nodesToTrigger = new System.Collections.Generic.List<XmlNode>();
					try
					{
						
					
					// Save the page in case it changes to detect change
					CF_Actions currentAction = this.CF_systemGetCurrentLocation(
						ref locationName);

					// First get the specific configuration
					String locationPath = "/cn:connexion/cn:page[@action='" + currentAction.ToString() + "'][@location='" + locationName + "']";
					XmlNode pageConfiguration = ConnexionConfig.SelectSingleNode(locationPath, nm);

					if(pageConfiguration == null)
						{
							// Fall back to the global configuration
							locationPath = "/cn:connexion/cn:page[not(@action)]";
							pageConfiguration = ConnexionConfig.SelectSingleNode(locationPath, nm);
						}
					bool changePage = false;
					// A new page suppresses actions only when something matched on the previous
					// tick; after a quiet switch, actions on the new page can fire at once.
					if (CurrentPage != pageConfiguration)
					{
						this.CurrentPage = pageConfiguration;
						if (CurrentPage != null)
						{
							if (CurrentPage.Attributes["action"] != null)
								logText("New Page Configuration : '" + CurrentPage.Attributes["action"].InnerText + "' - '" + CurrentPage.Attributes["location"].InnerText + "'");
							else
								logText("New Page Configuration : default configuration");
						}
						if (previousNodes.Count > 0)
							changePage = true;
					}
					if (pageConfiguration != null)
					{
						// Same lock as the sensor and key handlers, so currentValues is not
						// cleared or refilled while being enumerated.
						lock (this)
						{
							foreach (Direction d in currentValues.Keys)
							{
								// XPath compares the cn:minvalue text as a number, strictly below
								// the value. Example: a button press stores 100, so an action with
								// minvalue 50 matches and one with minvalue 100 does not.
								locationPath = "cn:action[@direction='" + d.ToString() + "'][cn:minvalue<" + this.currentValues[d].ToString(CultureInfo.InvariantCulture) + "]";
								XmlNodeList nl = pageConfiguration.SelectNodes(locationPath, nm);
								foreach (XmlNode node in nl)
								{
									nodesToTrigger.Add(node);
								}
							}
						}
						// nodesToTrigger holds every matching action, fired or not, and becomes
						// previousNodes at the end of the pass.
						foreach (XmlNode node in nodesToTrigger)
						{
							bool triggerAction = false;
							// All matches are skipped for this tick, yet they are still stored as
							// previousNodes, so a motion held across the page change does not
							// count as fresh on the next tick.
							if (changePage)
							{
								WriteLog("Change Page Detected No Actions Performed", 1);
							}
							else if (!previousNodes.Contains(node))
							{
								// First time the action was detected - no delay
								triggerAction = true;
								// udpate time for first actioned
								XmlNode timenode = node.SelectSingleNode("timefirstactioned");
								// Stamps are plain child elements added to the loaded document
								// without the cn namespace, hence the unprefixed select; they live
								// only in memory and are lost when CF_localskinsetup reloads the
								// file.
								if (timenode == null)
								{
									timenode = ConnexionConfig.CreateElement("timefirstactioned");
									node.AppendChild(timenode);
								}
								timenode.InnerText = DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
							}
							else
							{
								// A held action repeats only after cn:initialinterval seconds have
								// passed since its first trigger, if that element exists, and then
								// every cn:periodicinterval seconds since its last trigger; with
								// no periodicinterval it fires once per press.
								XmlNode lastNode = node.SelectSingleNode("timelastactioned");
								XmlNode firstNode = node.SelectSingleNode("timefirstactioned");
								if (firstNode != null)
								{
									
									XmlNode interval = node.SelectSingleNode("cn:initialinterval", nm);
									bool useInitialInterval = true;
									if (interval != null)
									{
										// The stamps are stored in the round-trip format, so they
										// keep the date and the fractions of a second.
										DateTime oStartTime = DateTime.Parse(firstNode.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
										System.TimeSpan duration = TimeSpan.FromSeconds(double.Parse(interval.InnerText, CultureInfo.InvariantCulture));
										// Example: initialinterval 0.5, periodicinterval 0.2,
										// first fire at t=0. At t=0.3 the first check blocks; at
										// t=0.6 both pass and it fires, updating the last stamp;
										// t=0.7 is blocked; t=0.8 fires again.
										if (oStartTime + duration >= DateTime.Now)
											useInitialInterval = false;
									}
									if (useInitialInterval && lastNode != null)
									{
										interval = node.SelectSingleNode("cn:periodicinterval", nm);
										if (interval != null)
										{
											DateTime oStartTime = DateTime.Parse(lastNode.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
											System.TimeSpan duration = TimeSpan.FromSeconds(double.Parse(interval.InnerText, CultureInfo.InvariantCulture));
											if (oStartTime + duration <= DateTime.Now)
												triggerAction = true;
												
										}
									}
								}
							}
							if (triggerAction)
							{
								// udpate time for last actioned
								XmlNode timenode = node.SelectSingleNode("timelastactioned");
								if (timenode == null)
								{
									timenode = ConnexionConfig.CreateElement("timelastactioned");
									node.AppendChild(timenode);
								}
								timenode.InnerText = DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
								// Builds an opening tag plus inner XML for the verbose log only;
								// attribute values are not escaped.
								string nodestr = "<action ";
								foreach (XmlAttribute attr in node.Attributes)
								{
									nodestr += attr.Name +"=\"" + attr.InnerText + "\" ";
								}
								nodestr += ">";
								nodestr += node.InnerXml;
								WriteLog ("Processing action: " + nodestr, 1);
								// ProcessAction catches its own exceptions, so one failing action
								// does not stop the rest of this loop.
								ProcessAction(node);
							}

						}
					}
					}
				catch (Exception ex)
				{
					WriteLog(ex.ToString(),0);
				}
					// Save the new list of triggered nodes
					lock (previousNodes)
					{
						// Runs even after the inner catch, so a partly built match list can
						// replace the previous set.
						previousNodes = nodesToTrigger;
					}


				}
				catch (Exception ex)
				{
					WriteLog(ex.ToString());

				}
				finally
				{
					// Reset in finally so a failing pass never leaves the flag at 1, which would
					// block every later pass.
					processingInputs = 0;
				}
		}
		/// <summary>
		/// Shows the raw translation and rotation in the skin labels, then rebuilds currentValues
		/// from scratch, so a direction that falls back inside the deadband is gone after the next
		/// event.
		/// </summary>
		private void sensor_SensorInput()
		{


			try
			{
				string format="f";
				TDxInput.Vector3D translation = this.sensor.Translation;

				/* ensure separation of long motions into components */
				translation.Length = translation.Length;

				TDxInput.AngleAxis rotation = this.sensor.Rotation;
				rotation.Angle = rotation.Angle;

				CF_updateText("LblTranslationX", translation.X.ToString(format));
				CF_updateText("LblTranslationY", translation.Y.ToString(format));
				CF_updateText("LblTranslationZ", translation.Z.ToString(format));
				// Rotation is shown and used as angle times axis component, one value per axis.
				CF_updateText("LblRotationX", (rotation.Angle * rotation.X).ToString(format));
				CF_updateText("LblRotationY", (rotation.Angle * rotation.Y).ToString(format));
				CF_updateText("LblRotationZ", (rotation.Angle * rotation.Z).ToString(format));

				if (ConnexionConfig == null)
				{
					WriteLog("XML Config Null  ",1);
				}
				else
				{
					string locationPath = "/cn:connexion/cn:deadband";
					XmlNode deadbandconfig = ConnexionConfig.SelectSingleNode(locationPath, nm);
					// The deadband defaults to 10 when the config has no cn:deadband element, and
					// it is read again on every event.
					double deadband = 10;
					if(deadbandconfig != null)
						deadband = double.Parse(deadbandconfig.InnerText, CultureInfo.InvariantCulture);
					WriteLog("Deadband:  " + deadband.ToString(CultureInfo.InvariantCulture),1);
					lock (this)
					{
						// Cleared under the lock, then held buttons from keys are put back before
						// any motion is added.
						currentValues.Clear();
						foreach (Direction d in keys.Keys)
						{
							currentValues[d] = keys[d];
						}
						// Example: with deadband 10, Y = -35 stores PANDOWN = 35, while Y = 8 sets
						// neither direction.
						if (translation.Y > deadband)
						{
							WriteLog("PANUP:"+ translation.Y.ToString(),1);
							currentValues[Direction.PANUP] = translation.Y;
						}
						else if (translation.Y < -deadband)
						{
							WriteLog("PANDOWN:" + translation.Y.ToString(),1);
							currentValues[Direction.PANDOWN] = -translation.Y;
						}

						if (translation.X > deadband)
						{
							WriteLog("PANRIGHT:" + translation.X.ToString(),1);
							currentValues[Direction.PANRIGHT] = translation.X;
						}
						else if (translation.X < -deadband)
						{
							WriteLog("PANLEFT:" + translation.X.ToString(),1);
							currentValues[Direction.PANLEFT] = -translation.X;
						}

						if (translation.Z > deadband)
						{
							WriteLog("PANBACK:" + translation.Z.ToString(),1);
							currentValues[Direction.PANBACK] = translation.Z;
						}
						else if (translation.Z < -deadband)
						{
							WriteLog("PANFORWARD:" + translation.Z.ToString(),1);
							currentValues[Direction.PANFORWARD] = -translation.Z;
						}

						// A positive angle-times-Z value counts as ROLLLEFT, positive
						// angle-times-X as TILTBACK, and positive angle-times-Y as SPINLEFT.
						double roll = rotation.Angle * rotation.Z;
						if (roll > deadband)
						{
							WriteLog("ROLLLEFT:" + roll,1);
							currentValues[Direction.ROLLLEFT] = roll;
						}
						else if (roll < -deadband)
						{
							WriteLog("ROLLRIGHT:" + roll.ToString(),1);
							currentValues[Direction.ROLLRIGHT] = -roll;
						}

						double tilt =  rotation.Angle * rotation.X;
						if (tilt > deadband)
						{
							WriteLog("TILTBACK:" + tilt,1);
							currentValues[Direction.TILTBACK] = tilt;
						}else if (tilt < -deadband)
						{
							WriteLog("TILTFORWARD:" + tilt.ToString(),1);
							currentValues[Direction.TILTFORWARD] = -tilt;
						}

						double spin =  rotation.Angle * rotation.Y;
						if (spin > deadband)
						{
							WriteLog("SPINLEFT:" + spin.ToString(),1);
							currentValues[Direction.SPINLEFT] = spin;
						}
						else if (spin < -deadband)
						{
							WriteLog("SPINRIGHT:" + spin.ToString(),1);
							currentValues[Direction.SPINRIGHT] = -spin;
						}
					}

				}
			}
			catch (Exception ex)
			{
				WriteLog(ex.ToString(),0);

			}



		}

		/// <summary>
		/// Log shown in the skin for actions and page changes; any failure is written to the error
		/// log instead.
		/// </summary>
		private void logText(string msg)
		{
			try
			{
				// The timer thread hands the entry to the window's thread.
				if (this.InvokeRequired)
				{
					this.BeginInvoke(new Action<string>(logText), msg);
					return;
				}
				// Inserting at index 0 keeps the newest entry at the top; the same text also goes
				// to the file at level 0.
				listviewArray[CF_getListViewID("logView")].Items.Insert(0,new centrafuse.Plugins.CFControls.CFListViewItem(msg,msg));
				this.Invalidate();
				WriteLog(msg);
			}
			catch (Exception ex)
			{
				CFTools.writeError(ex.ToString());
			}
		}
		/// <summary>
		/// Refreshes the device type label and writes each key label to the console; keys are
		/// numbered from 1 up to Keys inclusive.
		/// </summary>
		private void  device_DeviceChange(int  reserved)
		{
			SetDeviceText();

			for (int i = 1;  i <= this.keyboard.Keys;  i++)
			{
				string keyLabel = this.keyboard.GetKeyLabel(i);
				Console.WriteLine("KeyLabel is {0}.", keyLabel);

			}
		}
		/// <summary>
		/// Key code 1 maps to BUTTON1 and every other code to BUTTON2. Writing 100 to both maps
		/// lets the next tick see the press without waiting for a sensor event, and keeps it
		/// through the next sensor clear.
		/// </summary>
		private void keyboard_KeyDown(int  keyCode)
		{
			try
			{
				Direction dir = Direction.BUTTON1;
				if (keyCode  != 1)
				{	
					dir = Direction.BUTTON2;
				}
				lock (this)
				{
					keys[dir] = 100;
					currentValues[dir] = 100;
					CF_updateText("LblKeyDown", ""); //Blank
				}
			}
			catch (Exception ex)
			{
				WriteLog(ex.ToString(),0);
			}
		}
		
		/// <summary>
		/// Removing the button from both maps stops its actions matching; once the next tick drops
		/// them from previousNodes, a new press fires them as fresh.
		/// </summary>
		private void keyboard_KeyUp(int  keyCode)
		{
			try
			{
				Direction dir = Direction.BUTTON1;

				if (keyCode != 1)
				{	
					dir= Direction.BUTTON2;
				}
				lock (this)
				{
					keys.Remove(dir);
					currentValues.Remove(dir);
					CF_updateText("LblKeyDown", keyCode.ToString(CultureInfo.InvariantCulture));
				}

			}
			catch (Exception ex)
			{
				WriteLog(ex.ToString(),0);
			}

		}
		#endregion
		#region CF functions
		/// <summary>
		/// Loads the skin's 3DConnexion.xml and starts the input timer. A repeat call reloads the
		/// document and namespace manager, discarding stored stamps and making CurrentPage differ
		/// from the new page on the next tick.
		/// </summary>
		public override void CF_localskinsetup()
		{
			WriteLog("CF_localskinsetup");
			CF3_initSection(PluginName);

			try
			{
				XmlSchemaSet sc = new XmlSchemaSet();
				try
				{
					// A missing schema file only logs a warning; the XML is still loaded.
					sc.Add("urn:3dconnexion-schema", PluginPath + @"\3DConnexion.xsd");
				}
				catch (System.IO.IOException ex)
				{
					WriteLog("   Warning: Matching schema not found.  No validation occurred." + ex.Message);
				}
				
				XmlReaderSettings settings = new XmlReaderSettings();
				settings.ValidationType = ValidationType.Schema;
				settings.Schemas = sc;
				// With a handler attached, validation problems go to ReportValidationEvents and
				// are logged instead of stopping the load.
				settings.ValidationEventHandler += new ValidationEventHandler(ReportValidationEvents);
				using (XmlReader reader = XmlReader.Create(CF_params.pluginSkinPath + @"\3DConnexion.xml", settings))
				{
					ConnexionConfig = new XmlDocument();
					ConnexionConfig.Load(reader);
				}

				nm = new XmlNamespaceManager(ConnexionConfig.NameTable);
				nm.AddNamespace("cn", "urn:3dconnexion-schema");
				// Created only on the first call: first pass after 100 ms, then every 100 ms
				// unless cn:intervalms sets another period.
				if (processInputsTimer == null)
					processInputsTimer = new System.Threading.Timer(new TimerCallback(processInputs), null, 100, 100);

				XmlNode node = ConnexionConfig.SelectSingleNode("/cn:connexion/cn:intervalms", nm);
				if (node != null)
				{
					// Example: intervalms 250 spaces passes 250 ms apart; the Interlocked flag
					// still keeps slow passes from overlapping.
					processInputsTimer.Change(100, int.Parse(node.InnerText, CultureInfo.InvariantCulture));
				}
				
			}
			catch (Exception ex)
			{
				WriteLog(ex.ToString(),0);
			}
		}

		/// <summary>
		/// Warnings and errors both go to the log at level 0, and neither stops loading.
		/// </summary>
		private void ReportValidationEvents(object sender, ValidationEventArgs e)
		{
			if (e.Severity == XmlSeverityType.Warning)
			{
				WriteLog("   Warning: Matching schema not found.  No validation occurred." + e.Message);
			}
			else
			{
				WriteLog("   Validation error: " + e.Message);
			}
		}
		/// <summary>
		/// Disposing the timer stops new processInputs passes before the base close runs.
		/// </summary>
		public override void CF_pluginClose()
		{
			if (processInputsTimer != null)
				processInputsTimer.Dispose();
			base.CF_pluginClose();
		}

		public override void CF_pluginShow()
		{
			base.CF_pluginShow();
		}
	
		/// <summary>
		/// Returns Cancel if the dialog throws. On OK only LoadSettings runs here, while skin and
		/// language are read from the config in CF_pluginInit.
		/// </summary>
		public override System.Windows.Forms.DialogResult CF_pluginShowSetup()
		{
			System.Windows.Forms.DialogResult result = System.Windows.Forms.DialogResult.Cancel;// show setup dialog
			WriteLog("CF_pluginShowSetup");
			
			try
			{
				Setup dlgSetup = new Setup(this.MainForm, this.pluginConfig, this.pluginLang);
				
				result = dlgSetup.ShowDialog();
				if (result == System.Windows.Forms.DialogResult.OK)
				{
					LoadSettings();
				}
				dlgSetup.Close();
			}
			catch (Exception ex)
			{
				WriteLog(ex.ToString(),0);
			}

			return result;
		}
		private delegate void DelegateChangeSkin(string skin, bool night);

		/// <summary>
		/// Runs one action element on the timer thread. An unknown command, a missing child element
		/// or a bad number throws, is logged at level 0, and the action is skipped.
		/// </summary>
		private void ProcessAction(object node)
		{
			try
			{
				XmlElement eleNode = (XmlElement)node;

				CommandType command = (CommandType)Enum.Parse(typeof(CommandType), eleNode.GetAttribute("command"));
			

				switch (command)
				{

					case CommandType.SYSTEMCOMMAND:
					{
						// There can be multiple params
						XmlNodeList parameters = eleNode.SelectNodes("cn:param", nm);
						CF_Actions cfaction = (CF_Actions)Enum.Parse(typeof(CF_Actions), eleNode.GetAttribute("actionvalue"));
						// Params go in document order; only counts 0 to 4 are handled, so with
						// five or more no command is called.
						switch (parameters.Count)
						{
	
							case 0:
								this.CF_systemCommand(cfaction);
								logText("Called CF_systemCommand(" + cfaction + ")");
								break;
							case 1:
								this.CF_systemCommand(cfaction, parameters[0].InnerText);
								logText("Called CF_systemCommand(" + cfaction +"," + parameters[0].InnerText+ ")");
								break; 
							case 2:
								this.CF_systemCommand(cfaction, parameters[0].InnerText, parameters[1].InnerText);
								logText("Called CF_systemCommand(" + cfaction +"," + parameters[0].InnerText+ "," + parameters[1].InnerText + ")");
								break; 
							case 3:
								this.CF_systemCommand(cfaction, parameters[0].InnerText, parameters[1].InnerText, parameters[2].InnerText);
								logText("Called CF_systemCommand(" + cfaction +"," + parameters[0].InnerText+ "," + parameters[1].InnerText+ "," + parameters[2].InnerText + ")");
								break; 
							case 4:
								this.CF_systemCommand(cfaction, parameters[0].InnerText, parameters[1].InnerText, parameters[2].InnerText, parameters[3].InnerText);
								logText("Called CF_systemCommand(" + cfaction +"," + parameters[0].InnerText+ "," + parameters[1].InnerText+ "," + parameters[2].InnerText+ "," + parameters[3].InnerText + ")");
								break; 
						}
						break;
					}
					case CommandType.KEYBOARD:
					{
						// All cn:key texts are joined into one SendKeys string, so SendKeys syntax
						// such as braces applies across the joined text.
						XmlNodeList keysnodes = eleNode.SelectNodes("cn:key", nm);
						string keys = "";
						foreach (XmlNode keynode in keysnodes)
						{
							keys += keynode.InnerText;
						}
						SendKeys.SendWait(keys);
						logText("Injected Keys '" + keys + "'");

						break;
					}
					case CommandType.MOUSE:
					{
						// Example: MousePosX 200 and MousePosY 100 move the cursor to screen pixel
						// (200, 100), where a left down and up follow.
						int y = int.Parse(eleNode.SelectSingleNode("cn:MousePosY", nm).InnerText, CultureInfo.InvariantCulture);
						int x = int.Parse(eleNode.SelectSingleNode("cn:MousePosX", nm).InnerText, CultureInfo.InvariantCulture);
						SetCursorPos(x,y);
						
						mouse_event(MOUSEEVENTF_LEFTDOWN , 0 , 0, 0,0);
						mouse_event(MOUSEEVENTF_LEFTUP , 0 , 0, 0,0);
						break;
					}
					case CommandType.CHANGESKIN:
					{
						XmlNode skin = eleNode.SelectSingleNode("cn:skin", nm);
						XmlNode nightskin = eleNode.SelectSingleNode("cn:nightskin", nm);
						if (skin != null)
						{
							// Invoke runs CF_changeSkin on the window's thread and blocks this
							// pass until it finishes; the night flag is cn:nightskin parsed as a
							// bool.
							this.Invoke(new DelegateChangeSkin(this.CF_changeSkin), skin.InnerText, bool.Parse(nightskin.InnerText));
							logText("Changed Skin To '" + skin.InnerText + "' night: '" + nightskin.InnerText + "'");
						}
						break;
					}
					case CommandType.NAV:
					{
						XmlNode navnode = eleNode.SelectSingleNode("cn:navcommand", nm);
						// InnerXml must be exactly SHOWMENU; any other text throws in Enum.Parse.
						NAVCOMMAND navcommand = (NAVCOMMAND)Enum.Parse(typeof(NAVCOMMAND), navnode.InnerXml);
						switch (navcommand)
						{
							case NAVCOMMAND.SHOWMENU:
								CF_navShowMenu();
								break;
						
						}
						break;
					}
				}


			}
			catch (Exception ex)
			{
				WriteLog(ex.ToString(),0);
			}

		}

		public override void CF_pluginPause()
		{
			WriteLog("CF_pluginPause");
		}
		public override void CF_pluginResume()
		{
			WriteLog("CF_pluginResume");
		}
		/// <summary>
		/// Commands and data requests from Centrafuse are only logged, and CF_pluginData answers
		/// with an empty string.
		/// </summary>
		public override void CF_pluginCommand(string command, string param1, string param2)
		{
			WriteLog("CF_pluginCommand: " + command + " " + param1 + ", " + param2);
		}
		
		public override string CF_pluginData(string command, string param)
		{
			WriteLog("CF_pluginData: " + command + " " + param);

			return "";
		}
		#endregion
		#region 3DConnexion
		/// <summary>
		/// Sets the name Centrafuse displays from the language file; called at init and after setup
		/// returns OK.
		/// </summary>
		private void LoadSettings()
		{			
			CF_params.displayName = this.pluginLang.ReadField("/APPLANG/CONNEXION/DISPLAYNAME");

			CFTools.writeLog("3DConnexion","New display name = " + CF_params.displayName);
		}
		/// <summary>
		/// Level 0 writes when LOGEVENTS parses as true, level 1 when LOGVERBOSE does, other levels
		/// write nothing. The config is read on every call, and any exception is swallowed.
		/// </summary>
		private void WriteLog(string msg, int level = 0)
		{
		  	try
		  	{

		  		switch (level)
		  		{
		  			case 0:
		  			if (Boolean.Parse(pluginConfig.ReadField("/APPCONFIG/LOGEVENTS")))
		  				CFTools.writeModuleLog(msg, LogFilePath);
		  			break;
					case 1:
					if (Boolean.Parse(pluginConfig.ReadField("/APPCONFIG/LOGVERBOSE")))
		  				CFTools.writeModuleLog(msg, LogFilePath);
					break;
				}
		  	}
		  	catch {}

		}



		#endregion
}
}
