// Stand-in for the zkemkeeper terminal SDK's CZKEM object (a COM object that talks to an attendance
// terminal over the network). No terminal can be had here: each terminal is one JSON file,
// <IP>_<port>.json, in the folder named by the environment variable ZKEM_DEVICES (default: a folder
// "devices" beside the binary), holding its SerialNumber, NewFirmware, Logs, Users and Shortkeys, and
// optionally MaxConnections: how many sessions it takes at a time, as a terminal does; a session
// lasts from a successful Connect_Net to Disconnect.
// It has only the members the service calls; reads answer from the file, writes go back to it, and
// after RegEvent each punch added to Logs raises OnAttTransactionEx.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace zkemkeeper
{
    public class CZKEM
    {
        private class Terminal
        {
            public string SerialNumber { get; set; }
            public bool NewFirmware { get; set; }
            public int MaxConnections { get; set; }
            public List<Log> Logs { get; set; } = new List<Log>();
            public List<User> Users { get; set; } = new List<User>();
            public List<Shortkey> Shortkeys { get; set; } = new List<Shortkey>();
        }

        private class Log
        {
            public string EnrollNumber { get; set; }
            public int VerifyMode { get; set; }
            public int InOutMode { get; set; }
            public string Time { get; set; }
            [JsonIgnore]
            public DateTime At => DateTime.ParseExact(Time, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        private class User
        {
            public string EnrollNumber { get; set; }
            public string Name { get; set; }
            public string Password { get; set; }
            public int Privilege { get; set; }
            public bool Enabled { get; set; }
            public string CardNumber { get; set; }
        }

        private class Shortkey
        {
            public int ShortKeyID { get; set; }
            public int ShortKeyFun { get; set; }
            public int StateCode { get; set; }
            public string StateName { get; set; }
            public int AutoChange { get; set; }
            public string AutoChangeTime { get; set; }
        }

        private static readonly object fileLock = new object();
        private static readonly Dictionary<string, int> sessions = new Dictionary<string, int>();

        private string path;
        private Queue<Log> logsRead = new Queue<Log>();
        private Queue<User> usersRead = new Queue<User>();
        private User userRead;
        private string cardToSet;
        private int lastError;
        private Timer watcher;
        private int logsSeen;
        private bool connected;

        public event _IZKEMEvents_OnAttTransactionExEventHandler OnAttTransactionEx;

        public bool Connect_Net(string IPAdd, int Portl)
        {
            string folder = Environment.GetEnvironmentVariable("ZKEM_DEVICES");
            if (string.IsNullOrEmpty(folder))
                folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices");
            path = Path.Combine(folder, IPAdd + "_" + Portl + ".json");
            Terminal terminal = Load();
            lock (sessions)
            {
                sessions.TryGetValue(path, out int open);
                if (terminal == null || (terminal.MaxConnections > 0 && open >= terminal.MaxConnections))
                    return false;
                sessions[path] = open + 1;
                connected = true;
                return true;
            }
        }

        public void Disconnect()
        {
            lock (sessions)
            {
                if (connected)
                    sessions[path]--;
                connected = false;
            }
            watcher?.Dispose();
            watcher = null;
            path = null;
        }

        public bool GetSerialNumber(int dwMachineNumber, out string dwSerialNumber)
        {
            Terminal terminal = Load();
            dwSerialNumber = terminal?.SerialNumber;
            return terminal != null;
        }

        public bool IsNewFirmwareMachine(int dwMachineNumber)
        {
            return Load()?.NewFirmware ?? false;
        }

        public bool ReadAllGLogData(int dwMachineNumber)
        {
            return ReadLogs(DateTime.MinValue, DateTime.MaxValue);
        }

        public bool ReadTimeGLogData(int dwMachineNumber, string sTime, string eTime)
        {
            return ReadLogs(DateTime.Parse(sTime, CultureInfo.InvariantCulture), DateTime.Parse(eTime, CultureInfo.InvariantCulture));
        }

        public bool SSR_GetGeneralLogData(int dwMachineNumber, out string dwEnrollNumber, out int dwVerifyMode, out int dwInOutMode, out int dwYear, out int dwMonth, out int dwDay, out int dwHour, out int dwMinute, out int dwSecond, ref int dwWorkCode)
        {
            Log log = logsRead.Count > 0 ? logsRead.Dequeue() : null;
            DateTime at = log?.At ?? default(DateTime);
            dwEnrollNumber = log?.EnrollNumber;
            dwVerifyMode = log?.VerifyMode ?? 0;
            dwInOutMode = log?.InOutMode ?? 0;
            dwYear = at.Year;
            dwMonth = at.Month;
            dwDay = at.Day;
            dwHour = at.Hour;
            dwMinute = at.Minute;
            dwSecond = at.Second;
            return log != null;
        }

        public bool ReadAllUserID(int dwMachineNumber)
        {
            Terminal terminal = Load();
            usersRead = new Queue<User>(terminal?.Users ?? new List<User>());
            return terminal != null;
        }

        public bool SSR_GetAllUserInfo(int dwMachineNumber, out string dwEnrollNumber, out string Name, out string Password, out int Privilege, out bool Enabled)
        {
            userRead = usersRead.Count > 0 ? usersRead.Dequeue() : null;
            return GetUser(userRead, out dwEnrollNumber, out Name, out Password, out Privilege, out Enabled);
        }

        public bool SSR_GetUserInfo(int dwMachineNumber, string dwEnrollNumber, out string Name, out string Password, out int Privilege, out bool Enabled)
        {
            userRead = Load()?.Users.FirstOrDefault(u => u.EnrollNumber == dwEnrollNumber);
            return GetUser(userRead, out dwEnrollNumber, out Name, out Password, out Privilege, out Enabled);
        }

        public bool GetStrCardNumber(out string ACardNumber)
        {
            ACardNumber = userRead?.CardNumber;
            return userRead != null;
        }

        public bool SetStrCardNumber(string ACardNumber)
        {
            cardToSet = ACardNumber;
            return true;
        }

        public bool SSR_SetUserInfo(int dwMachineNumber, string dwEnrollNumber, string Name, string Password, int Privilege, bool Enabled)
        {
            return Change(terminal =>
            {
                User user = terminal.Users.FirstOrDefault(u => u.EnrollNumber == dwEnrollNumber);
                if (user == null)
                    terminal.Users.Add(user = new User { EnrollNumber = dwEnrollNumber });
                user.Name = Name;
                user.Password = Password;
                user.Privilege = Privilege;
                user.Enabled = Enabled;
                user.CardNumber = cardToSet ?? user.CardNumber;
                cardToSet = null;
            });
        }

        public bool SSR_GetShortkey(int ShortKeyID, ref int ShortKeyFun, ref int StateCode, ref string StateName, ref int AutoChange, ref string AutoChangeTime)
        {
            Shortkey key = Load()?.Shortkeys.FirstOrDefault(k => k.ShortKeyID == ShortKeyID);
            if (key == null)
                return false;
            ShortKeyFun = key.ShortKeyFun;
            StateCode = key.StateCode;
            StateName = key.StateName;
            AutoChange = key.AutoChange;
            AutoChangeTime = key.AutoChangeTime;
            return true;
        }

        public bool SSR_SetShortkey(int ShortKeyID, int ShortKeyFun, int StateCode, string StateName, int AutoChange, string AutoChangeTime)
        {
            return Change(terminal =>
            {
                terminal.Shortkeys.RemoveAll(k => k.ShortKeyID == ShortKeyID);
                terminal.Shortkeys.Add(new Shortkey { ShortKeyID = ShortKeyID, ShortKeyFun = ShortKeyFun, StateCode = StateCode, StateName = StateName, AutoChange = AutoChange, AutoChangeTime = AutoChangeTime });
            });
        }

        public bool GetLastError(ref int dwErrorCode)
        {
            dwErrorCode = lastError;
            return true;
        }

        /// <summary>
        /// Watches the terminal's file about once a second and raises OnAttTransactionEx for every
        /// punch added to Logs since this call.
        /// </summary>
        public bool RegEvent(int dwMachineNumber, int EventMask)
        {
            Terminal terminal = Load();
            if (terminal == null)
                return false;
            logsSeen = terminal.Logs.Count;
            watcher?.Dispose();
            watcher = new Timer(RaiseNewPunches, null, 1000, Timeout.Infinite);
            return true;
        }

        private void RaiseNewPunches(object state)
        {
            Timer timer = watcher;
            Terminal terminal = Load();
            if (terminal != null)
            {
                foreach (Log log in terminal.Logs.Skip(logsSeen))
                {
                    DateTime at = log.At;
                    OnAttTransactionEx?.Invoke(log.EnrollNumber, 0, log.InOutMode, log.VerifyMode, at.Year, at.Month, at.Day, at.Hour, at.Minute, at.Second, 0);
                }
                logsSeen = terminal.Logs.Count;
            }
            try { timer?.Change(1000, Timeout.Infinite); }
            catch (ObjectDisposedException) { }
        }

        private bool ReadLogs(DateTime from, DateTime to)
        {
            Terminal terminal = Load();
            logsRead = new Queue<Log>(terminal?.Logs.Where(l => l.At >= from && l.At <= to) ?? new List<Log>());
            return terminal != null;
        }

        private static bool GetUser(User user, out string dwEnrollNumber, out string Name, out string Password, out int Privilege, out bool Enabled)
        {
            dwEnrollNumber = user?.EnrollNumber;
            Name = user?.Name;
            Password = user?.Password;
            Privilege = user?.Privilege ?? 0;
            Enabled = user?.Enabled ?? false;
            return user != null;
        }

        private Terminal Load()
        {
            lock (fileLock)
            {
                try
                {
                    Terminal terminal = path != null && File.Exists(path) ? JsonConvert.DeserializeObject<Terminal>(File.ReadAllText(path)) : null;
                    lastError = terminal == null ? -1 : 0;
                    return terminal;
                }
                catch (Exception)
                {
                    lastError = -1;
                    return null;
                }
            }
        }

        private bool Change(Action<Terminal> change)
        {
            lock (fileLock)
            {
                Terminal terminal = Load();
                if (terminal == null)
                    return false;
                change(terminal);
                File.WriteAllText(path, JsonConvert.SerializeObject(terminal, Formatting.Indented));
                return true;
            }
        }
    }
}
