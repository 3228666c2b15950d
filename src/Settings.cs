using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Brivaza
{
    /// <summary>Everything this copy keeps between runs, in one JSON file in Dir.</summary>
    sealed class Settings
    {
        /// <summary>%AppData%\Brivaza for a person, %ProgramData%\Brivaza for the machine (service and helper).</summary>
        public static string Dir { get; private set; }
        static readonly object _lock = new object();

        public string Server = BuildInfo.DefaultServer;
        public string DeviceId, DeviceKey, EnrollToken, JoinCode, DisplayName;
        public string Salt, FixedPassword, SettingsPassword, TotpSecret;
        public Dictionary<string, string> Passwords = new Dictionary<string, string>();
        public int RandomPasswordLength = 8;
        public bool AskBeforeConnect, AllowAfterTimeout, LockOnDisconnect;
        public int AskTimeoutSeconds = 30;
        public List<string> Denied = new List<string>();
        public List<string> AllowedUsers = new List<string>();
        public string ProxyMode = "auto", ProxyHost, ProxyUser, ProxyPassword;
        public int ProxyPort = 8080;
        public bool AutoUpdate = true;
        public string UpdateChannel = "stable";
        public string Look = "light";
        public string AccountToken, AccountEmail;
        public bool ViewerBarAuto;
        public List<string> PrivacyMedia = new List<string>();
        public Dictionary<string, string> SavedForwards = new Dictionary<string, string>();

        static string FilePath { get { return Path.Combine(Dir, "settings.json"); } }

        public string WsBase
        {
            get
            {
                var s = (Server ?? "").TrimEnd('/');
                if (s.StartsWith("https://")) return "wss://" + s.Substring(8);
                if (s.StartsWith("http://")) return "ws://" + s.Substring(7);
                return s;
            }
        }

        public static void ChooseDir(bool machine)
        {
            var root = Environment.GetFolderPath(machine ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData);
            Dir = Path.Combine(root, "Brivaza");
            Directory.CreateDirectory(Dir);
        }

        public static Settings Load(bool machine)
        {
            if (Dir == null) ChooseDir(machine);
            var s = new Settings();
            Dictionary<string, object> d;
            lock (_lock) d = File.Exists(FilePath) ? Json.Parse(File.ReadAllText(FilePath)) : null;
            if (d == null) return s;
            s.Server = Json.Str(d, "server", s.Server);
            s.DeviceId = Json.Str(d, "deviceId"); s.DeviceKey = Json.Str(d, "deviceKey");
            s.EnrollToken = Json.Str(d, "enrollToken"); s.JoinCode = Json.Str(d, "joinCode");
            s.DisplayName = Json.Str(d, "displayName");
            s.Salt = Json.Str(d, "salt"); s.FixedPassword = Json.Str(d, "fixedPassword");
            s.SettingsPassword = Json.Str(d, "settingsPassword"); s.TotpSecret = Json.Str(d, "totpSecret");
            var pw = Json.Map(d, "passwords");
            if (pw != null) foreach (var kv in pw) if (kv.Value is string) s.Passwords[kv.Key] = (string)kv.Value;
            s.RandomPasswordLength = Json.Int(d, "randomPasswordLength", s.RandomPasswordLength);
            s.AskBeforeConnect = Json.Bool(d, "askBeforeConnect");
            s.AllowAfterTimeout = Json.Bool(d, "allowAfterTimeout");
            s.LockOnDisconnect = Json.Bool(d, "lockOnDisconnect");
            s.AskTimeoutSeconds = Json.Int(d, "askTimeoutSeconds", s.AskTimeoutSeconds);
            s.Denied = Json.Strings(d, "denied");
            s.AllowedUsers = Json.Strings(d, "allowedUsers");
            s.ProxyMode = Json.Str(d, "proxyMode", s.ProxyMode); s.ProxyHost = Json.Str(d, "proxyHost");
            s.ProxyPort = Json.Int(d, "proxyPort", s.ProxyPort);
            s.ProxyUser = Json.Str(d, "proxyUser"); s.ProxyPassword = Json.Str(d, "proxyPassword");
            s.AutoUpdate = Json.Bool(d, "autoUpdate", s.AutoUpdate);
            s.UpdateChannel = Json.Str(d, "updateChannel", s.UpdateChannel);
            s.Look = Json.Str(d, "look", s.Look);
            s.AccountToken = Json.Str(d, "accountToken"); s.AccountEmail = Json.Str(d, "accountEmail");
            s.ViewerBarAuto = Json.Bool(d, "viewerBarAuto");
            s.PrivacyMedia = Json.Strings(d, "privacyMedia");
            var fw = Json.Map(d, "savedForwards");
            if (fw != null) foreach (var kv in fw) if (kv.Value is string) s.SavedForwards[kv.Key] = (string)kv.Value;
            return s;
        }

        public void Save(bool machine = false)
        {
            if (Dir == null) ChooseDir(machine);
            var d = Json.Obj(
                "server", Server, "deviceId", DeviceId, "deviceKey", DeviceKey, "enrollToken", EnrollToken,
                "joinCode", JoinCode, "displayName", DisplayName, "salt", Salt, "fixedPassword", FixedPassword,
                "settingsPassword", SettingsPassword, "totpSecret", TotpSecret, "passwords", Passwords,
                "randomPasswordLength", RandomPasswordLength, "askBeforeConnect", AskBeforeConnect,
                "allowAfterTimeout", AllowAfterTimeout, "lockOnDisconnect", LockOnDisconnect,
                "askTimeoutSeconds", AskTimeoutSeconds, "denied", Denied, "allowedUsers", AllowedUsers,
                "proxyMode", ProxyMode, "proxyHost", ProxyHost, "proxyPort", ProxyPort, "proxyUser", ProxyUser,
                "proxyPassword", ProxyPassword, "autoUpdate", AutoUpdate, "updateChannel", UpdateChannel,
                "look", Look, "accountToken", AccountToken, "accountEmail", AccountEmail,
                "viewerBarAuto", ViewerBarAuto, "privacyMedia", PrivacyMedia, "savedForwards", SavedForwards);
            string text;
            lock (this) text = Json.Write(d);
            lock (_lock)
            {
                // Written aside and moved over, so a crash never leaves half a file.
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, text);
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(tmp, FilePath);
            }
        }

        /// <summary>The proxy the settings ask for: the system's (auto), none, or the manual host and port.</summary>
        public IWebProxy Proxy()
        {
            if (ProxyMode == "none") return null;
            if (ProxyMode != "manual" || string.IsNullOrEmpty(ProxyHost)) return WebRequest.GetSystemWebProxy();
            var p = new WebProxy(ProxyHost, ProxyPort);
            if (!string.IsNullOrEmpty(ProxyUser)) p.Credentials = new NetworkCredential(ProxyUser, ProxyPassword);
            return p;
        }

        /// <summary>A mark of this machine (Base64 of a hash of its Windows machine GUID, or its name where there is none); null when neither can be read.</summary>
        public static string CurrentMachineMark()
        {
            try
            {
                string id = null;
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                    if (k != null) id = k.GetValue("MachineGuid") as string;
                if (string.IsNullOrEmpty(id)) id = Environment.MachineName;
                using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(id)));
            }
            catch { return null; }
        }
    }
}
