/*
 * Keeps the program's user settings in an XML appSettings file under the local application data
 * folder, with each value also held in a private field. The constructor either creates that file
 * with defaults or loads it and adds any missing key, so every key exists before a property setter
 * runs. Each setter writes its key, saves the file at once, and only then updates the field, so a
 * save that throws leaves the old in-memory value. The proxy password is stored encrypted for the
 * current Windows user and decrypted on load.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IxtaVio
{
	internal class Settings
	{
		/// <summary>
		/// Opened by whichever of CreateSettings or LoadSettings the constructor runs; every setter
		/// indexes into it and saves it.
		/// </summary>
		private Configuration config;

		private string password = "";

		public bool PasswordProtected {
			get {
				return passwordProtected;
			}
			set {
				// Indexing a key that is absent returns null and would throw here; the constructor
				// adds every key first, which is why setters never check.
				config.AppSettings.Settings["passwordProtected"].Value = value.ToString();
				config.Save(ConfigurationSaveMode.Minimal);
				passwordProtected = value;
			}
		}

		/// <summary>
		/// Stays true until LoadSettings reads the stored value or adds the missing key.
		/// </summary>
		private bool passwordProtected = true;

		private bool proxyEnabled;

		private string proxyServer = "";

		private string proxyPort = "";

		private string proxyUsername = "";

		private string proxyPassword = "";

		private Utilities.BlockStatus blockPrintScreen;

		private BorderStyle borderStyle;

		public bool ProxyEnabled {
			get {
				return proxyEnabled;
			}
			set {
				config.AppSettings.Settings["proxyEnabled"].Value = value.ToString();
				config.Save(ConfigurationSaveMode.Minimal);
				proxyEnabled = value;
			}
		}

		public string Password {
			get {
				return password;
			}
			set {
				config.AppSettings.Settings["password"].Value = value;
				config.Save(ConfigurationSaveMode.Minimal);
				password = value;
			}
		}

		public string ProxyServer {
			get {
				return proxyServer;
			}
			set {
				config.AppSettings.Settings["proxyServer"].Value = value;
				config.Save(ConfigurationSaveMode.Minimal);
				proxyServer = value;
			}
		}

		public string ProxyPort {
			get {
				return proxyPort;
			}
			set {
				config.AppSettings.Settings["proxyPort"].Value = value;
				config.Save(ConfigurationSaveMode.Minimal);
				proxyPort = value;
			}
		}

		public string ProxyUsername {
			get {
				return proxyUsername;
			}
			set {
				config.AppSettings.Settings["proxyUsername"].Value = value;
				config.Save(ConfigurationSaveMode.Minimal);
				proxyUsername = value;
			}
		}

		public string ProxyPassword {
			get {
				return proxyPassword;
			}
			set {
				// The text is turned into UTF-8 bytes, encrypted with the data protection API for
				// the current user with no extra entropy, and stored as Base64. The field keeps
				// the plain text, so the getter never decrypts.
				config.AppSettings.Settings["proxyPassword"].Value = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
				config.Save(ConfigurationSaveMode.Minimal);
				proxyPassword = value;
			}
		}

		public Utilities.BlockStatus BlockPrintScreen {
			get {
				return blockPrintScreen;
			}
			set {
				config.AppSettings.Settings["blockPrintScreen"].Value = value.ToString();
				config.Save(ConfigurationSaveMode.Minimal);
				blockPrintScreen = value;
			}
		}
		
		public BorderStyle BorderStyle {
			get {
				return borderStyle;
			}
			set {
				config.AppSettings.Settings["borderStyle"].Value = value.ToString();
				config.Save(ConfigurationSaveMode.Minimal);
				borderStyle = value;
			}
		}

		// The proxy password is kept encrypted for the user; one saved before that is read as it stands.
		private static string Unprotect(string value)
		{
			try {
				return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
			}
			catch(FormatException) {
				return value;
			}
			catch(CryptographicException) {
				return value;
			}
		}

		/// <summary>
		/// Static, so the path is fixed before any constructor runs; the constructor checks this
		/// path alone to choose between creating and loading.
		/// </summary>
		private static string fileName = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\SpyCop Cloak\config.xml";

		public Settings()
		{
			if(File.Exists(fileName))
				LoadSettings();
			else
				CreateSettings();
		}

		private void CreateSettings()
		{
			// Mapping the exe config file name to this path makes the configuration API read and
			// write this file.
			var configFile = new ExeConfigurationFileMap();
			configFile.ExeConfigFilename = fileName;

			config = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
			
			// These values are what a new file starts with; the fields themselves keep their
			// initializers.
			config.AppSettings.Settings.Add(new KeyValueConfigurationElement("borderStyle", BorderStyle.On.ToString()));
			config.AppSettings.Settings.Add(new KeyValueConfigurationElement("password", ""));
			config.AppSettings.Settings.Add(new KeyValueConfigurationElement("blockPrintScreen", Utilities.BlockStatus.OFF.ToString()));
			config.AppSettings.Settings.Add(new KeyValueConfigurationElement("borderStyle", BorderStyle.On.ToString()));
			config.AppSettings.Settings.Add(new KeyValueConfigurationElement("passwordProtected", "true"));
			config.AppSettings.Settings.Add(new KeyValueConfigurationElement("proxyEnabled", proxyEnabled.ToString()));
			config.AppSettings.Settings.Add(new KeyValueConfigurationElement("proxyServer", proxyServer));
			config.AppSettings.Settings.Add(new KeyValueConfigurationElement("proxyPort", proxyPort));
			config.AppSettings.Settings.Add(new KeyValueConfigurationElement("proxyUsername", proxyUsername));
			config.AppSettings.Settings.Add(new KeyValueConfigurationElement("proxyPassword", proxyPassword));
			config.Save(ConfigurationSaveMode.Minimal);
		}

		private void LoadSettings()
		{
			var configFile = new ExeConfigurationFileMap();
			configFile.ExeConfigFilename = fileName;

			config = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
			
			// Every key follows the same pattern: a present key sets its field, and an absent one
			// is added with a default so later setters can index it. For example, a file without
			// proxyPort gets proxyPort set to an empty string, and the field stays empty.
			var e = config.AppSettings.Settings["password"];
			if(e != null)
				password = e.Value;
			else
				config.AppSettings.Settings.Add(new KeyValueConfigurationElement("password", ""));
			
			e = config.AppSettings.Settings["proxyEnabled"];
			// bool.Parse accepts only True or False in any letter case, so other stored text makes
			// the constructor throw.
			if(e != null)
				proxyEnabled = bool.Parse(e.Value);
			else
				config.AppSettings.Settings.Add(new KeyValueConfigurationElement("proxyEnabled", "false"));

			e = config.AppSettings.Settings["proxyServer"];
			if(e != null)
				proxyServer = e.Value;
			else
				config.AppSettings.Settings.Add(new KeyValueConfigurationElement("proxyServer", ""));
			
			e = config.AppSettings.Settings["proxyPort"];
			if(e != null)
				proxyPort = e.Value;
			else
				config.AppSettings.Settings.Add(new KeyValueConfigurationElement("proxyPort", ""));

			e = config.AppSettings.Settings["proxyUsername"];
			if(e != null)
				proxyUsername = e.Value;
			else
				config.AppSettings.Settings.Add(new KeyValueConfigurationElement("proxyUsername", ""));
			
			// Unprotect returns the stored text unchanged when it is not Base64 or cannot be
			// decrypted for this user.
			e = config.AppSettings.Settings["proxyPassword"];
			if(e != null)
				proxyPassword = Unprotect(e.Value);
			else
				config.AppSettings.Settings.Add(new KeyValueConfigurationElement("proxyPassword", ""));
			
			// Enum.Parse expects a member name or number, as the setter's ToString writes; unknown
			// text throws.
			e = config.AppSettings.Settings["blockPrintScreen"];
			if(e != null)
				blockPrintScreen = (Utilities.BlockStatus) Enum.Parse(typeof(Utilities.BlockStatus), e.Value);
			else
				config.AppSettings.Settings.Add(new KeyValueConfigurationElement("blockPrintScreen", Utilities.BlockStatus.OFF.ToString()));
			
			e = config.AppSettings.Settings["borderStyle"];
			if(e != null)
				borderStyle = (BorderStyle) Enum.Parse(typeof(BorderStyle), e.Value);
			else {
				// Unlike the keys above, the field is set here as well as the added default, so it
				// does not rely on its initial value.
				borderStyle = BorderStyle.On;
				config.AppSettings.Settings.Add(new KeyValueConfigurationElement("borderStyle", borderStyle.ToString()));
			}
			
			e = config.AppSettings.Settings["passwordProtected"];
			if(e != null)
				passwordProtected = bool.Parse(e.Value);
			else {
				passwordProtected = true;
				config.AppSettings.Settings.Add(new KeyValueConfigurationElement("passwordProtected", passwordProtected.ToString()));
			}
			
			// Full mode writes all settings rather than only changed ones, which is what the
			// setters' Minimal saves write.
			config.Save(ConfigurationSaveMode.Full);
		}
	}
}
