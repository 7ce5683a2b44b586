using System;
using System.Windows.Forms;
using centrafuse.Plugins;

namespace ThreeDConnexion
{
    // Use this class to change the Plugin's settings.
    public class Setup : CFSetup
    {
        private const string PluginPath = @"plugins\Connexion\";
        private const string PluginPathLanguages = @"plugins\Connexion\Languages\";

        private const string ConfigurationFile = "config.xml";

        /// <summary>
        /// Config keys are built as this prefix plus the key name, for example
        /// "/APPCONFIG/LOGEVENTS".
        /// </summary>
        private const string ConfigSection = "/APPCONFIG/";
        private const string LanguageSection = "/APPLANG/SETUP/";
        private const string LanguageControlSection = "/APPLANG/CONNEXION/";


        // ***************
        // Constructor    
        // ***************
        public Setup(ICFMain mForm, ConfigReader config, LanguageReader lang)
        {
            // Pass main application's methods and properties to CFSetup to handle
            MainForm = mForm;

            // Use this to read/write to your plugin's configuration settings
            pluginConfig = config;

            // Use this to read/write to your plugin's language settings
            pluginLang = lang;

            // Initialize the setup screens, specify how many pages of options
            // and which side of the screen the scroll buttons should appear
            // CF_initSetup ( integer pages, integer scroll_button_align) 
            //   where: pages is number of pages to create
            //      scroll_button_align is 0 for none, 1 for left, 2 for right            
            CF_initSetup(1, 1);

            // Update the topbar text
            CF_updateText("TITLE", pluginLang.ReadField("/APPLANG/SETUP/TITLE"));
        }


        // ***************
        // SetupReadSettings  - Autoloaded by CF to enable Advanced Settings     
        // ***************
        public override void CF_setupReadSettings(int currentpage, Boolean advanced)
        {
            // Any exception is logged and the method returns. Slots filled before the failure keep
            // their new contents.
            try
            {
                // Slots are filled in order by post-incrementing this index, so a row's position
                // on the page is where it sits in this sequence. Moving a row changes which slot
                // its handler and value use.
                int button = CFSetupButton.One;

                if (advanced)
                {

                    // Only one page is set up in the constructor, so any other page number leaves
                    // the slots as they were.
                    if (currentpage == 1)
                    {
                        // Display Name
                        ButtonHandler[button] = new CFSetupHandler(SetDisplayName);
                        ButtonText[button] = pluginLang.ReadField("APPLANG/SETUP/DISPLAYNAME");
                        ButtonValue[button++] = pluginLang.ReadField("APPLANG/CONNEXION/DISPLAYNAME");

                        // not used (empty)
                        ButtonHandler[button] = null;
                        ButtonText[button] = "";
                        ButtonValue[button++] = "";
                        // not used (empty)
                        ButtonHandler[button] = null;
                        ButtonText[button] = "";
                        ButtonValue[button++] = "";
                        // not used (empty)
                        ButtonHandler[button] = null;
                        ButtonText[button] = "";
                        ButtonValue[button++] = "";

                        // Log Events?
                        ButtonHandler[button] = new CFSetupHandler(SetLogEvents);
                        ButtonText[button] = pluginLang.ReadField(LanguageSection + "LOGEVENTS");
                        ButtonValue[button++] = pluginConfig.ReadField(ConfigSection + "LOGEVENTS");

                        // Log More/Verbose?
                        ButtonHandler[button] = new CFSetupHandler(SetLogVerbose);
                        ButtonText[button] = pluginLang.ReadField(LanguageSection + "LOGVERBOSE");
                        ButtonValue[button++] = pluginConfig.ReadField(ConfigSection + "LOGVERBOSE");

                        // not used (empty)
                        ButtonHandler[button] = null;
                        ButtonText[button] = "";
                        ButtonValue[button++] = "";
                        // not used (empty)
                        ButtonHandler[button] = null;
                        ButtonText[button] = "";
                        ButtonValue[button++] = "";

                    }
                }
                else
                {
                    // Without advanced mode, only the display name is shown. The other seven slots
                    // are still overwritten so nothing from an earlier advanced call stays on the
                    // page.
                    if (currentpage == 1)
                    {
                        // Display Name
                        ButtonHandler[button] = new CFSetupHandler(SetDisplayName);
                        ButtonText[button] = pluginLang.ReadField("APPLANG/SETUP/DISPLAYNAME");
                        ButtonValue[button++] = pluginLang.ReadField("APPLANG/CONNEXION/DISPLAYNAME");

                        // not used (empty)
                        ButtonHandler[button] = null;
                        ButtonText[button] = "";
                        ButtonValue[button++] = "";
                        // not used (empty)
                        ButtonHandler[button] = null;
                        ButtonText[button] = "";
                        ButtonValue[button++] = "";
                        // not used (empty)
                        ButtonHandler[button] = null;
                        ButtonText[button] = "";
                        ButtonValue[button++] = "";
                        // not used (empty)
                        ButtonHandler[button] = null;
                        ButtonText[button] = "";
                        ButtonValue[button++] = "";
                        // not used (empty)
                        ButtonHandler[button] = null;
                        ButtonText[button] = "";
                        ButtonValue[button++] = "";
                        // not used (empty)
                        ButtonHandler[button] = null;
                        ButtonText[button] = "";
                        ButtonValue[button++] = "";
                        // not used (empty)
                        ButtonHandler[button] = null;
                        ButtonText[button] = "";
                        ButtonValue[button++] = "";
                    }
                }

            }

            catch (Exception ex) { CFTools.writeError(ex.Message, ex.StackTrace); }
        }

        /// <summary>
        /// Here value is used as the index of the clicked slot, not as a setting. A non-int value
        /// makes the cast throw, and the catch below logs it.
        /// </summary>
        private void SetDisplayName(ref object value)
        {
            try
            {
                // Both the language file and the button change only when the keyboard returns OK.
                // Cancelling leaves them as they were.
                object sObject;
                string sKeypad;
                string sValue;

                // Show the keyboard
                if (CF_systemDisplayDialog(CF_Dialogs.KEYBOARD, pluginLang.ReadField("/APPLANG/SETUP/DISPLAYNAME"), ButtonValue[(int)value], null, out sKeypad, out sValue, out sObject, null, true, true, true, true, false, false, 1) == DialogResult.OK)
                {
                    // Show the new value in the setup buttons
                    pluginLang.WriteField("/APPLANG/CONNEXION/DISPLAYNAME", sKeypad);
                    // The field is written first and then the button, so the page shows what was
                    // saved.
                    ButtonValue[(int)value] = sKeypad;
                }
            }
            catch (Exception ex) { CFTools.writeError(ex.Message, ex.StackTrace); }
        }

        /// <summary>
        /// Here value is the new setting, and its text form is stored as it is. CF_setupReadSettings
        /// reads it back into the button. There is no try/catch, so a null value throws to the caller.
        /// </summary>
        private void SetLogEvents(ref object value)
        {
            pluginConfig.WriteField(ConfigSection + "LOGEVENTS", value.ToString());
        }

        private void SetLogVerbose(ref object value)
        {
            pluginConfig.WriteField(ConfigSection + "LOGVERBOSE", value.ToString());
        }

    }
}
