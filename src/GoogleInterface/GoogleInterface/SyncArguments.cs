/*
 * Turns command-line arguments of the form key=value into public string fields, and checks that
 * the fields needed for the chosen command are present. ParseArguments must run first; it fills
 * the fields that ValidArguments then checks, and WriteUsage prints the accepted keys. Messages
 * are printed only when the debug value is exactly "on".
 */
using System;

namespace GoogleInterface
{
    internal class SyncArguments
    {
        /// <summary>
        /// These keys are matched against the lower-cased text before the first '=', so each
        /// constant must stay all lower-case or it can never match.
        /// </summary>
        private const string c_argFile = "file";
        private const string c_argAppName = "name";
        private const string c_commandType = "command";
        private const string c_debugMode = "debug";
        private const string c_appointmentId = "appointmentid";
        private const string c_appointmentStart = "appstart";
        private const string c_appointmentEnd = "append";
        private const string c_extId = "externalid";
        private const string c_email = "email";
        private const string c_syncid = "syncid";

        public string CommandType;
        public string DebugMode;
        public string AppointmentId;
        public string ExternalId;
        public string AppFriendlyName;
        /// <summary>
        /// The start and end times default to empty strings, while every other field defaults to
        /// null; the checks in ValidArguments rely on this difference.
        /// </summary>
        public string AppointmentStartTime = String.Empty;
        public string AppointmentEndTime = String.Empty;
        public string OAuthFilePath;
        public string Email;
        public string SyncId;

        /// <summary>
        /// Each argument without an '=' is skipped, and any key not listed above is ignored. If a
        /// key repeats, the last value wins: "email=a" followed by "email=b" leaves Email as "b".
        /// </summary>
        public void ParseArguments(string[] args)
        {
            foreach (string arg in args)
            {
                int index = arg.IndexOf('=');

                if (index == -1)
                {
                    continue;
                }

                // The split is at the first '=', so the value may itself contain '='. For example,
                // "Email=x=y" gives the key "email" and the value "x=y". Only the key is
                // lower-cased; the value keeps its case.
                string key = arg.Substring(0, index).ToLower();
                string val = arg.Substring(index + 1);

                switch (key)
                {
                    case c_argAppName:
                        AppFriendlyName = val;
                        break;
                    case c_argFile:
                        OAuthFilePath = val;
                        break;
                    case c_commandType:
                        CommandType = val;
                        break;
                    case c_debugMode:
                        DebugMode = val;
                        break;
                    case c_appointmentId:
                        AppointmentId = val;
                        break;
                    case c_extId:
                        ExternalId = val;
                        break;
                    case c_email:
                        Email = val;
                        break;
                    case c_appointmentStart:
                        AppointmentStartTime = val;
                        break;
                    case c_appointmentEnd:
                        AppointmentEndTime = val;
                        break;
                    case c_syncid:
                        SyncId = val;
                        break;
                }
            }
        }

        /// <summary>
        /// The checks run in a fixed order and stop at the first failure, so at most one message is
        /// printed. Command "4" is accepted before any other field is looked at.
        /// </summary>
        public bool ValidArguments()
        {
            //OAuth file parameter required.
            if (CommandType == "4")
            {
                return true;
            }
            // This tests only for null, so "file=" with an empty value still passes. The same
            // holds for the command, email and appointment checks below.
            if (OAuthFilePath == null)
            {
                // The match is exact and case-sensitive, so "debug=ON" prints nothing.
                if (DebugMode == "on")
                {
                    Console.WriteLine("failed missing parameter.");
                }
                return false;
            }
            //Command type required.
            if (CommandType == null)
            {
                if (DebugMode == "on")
                {
                    Console.WriteLine("failed missing command parameter.");
                }
                return false;
            }
            //If create, get the parameters needed to create it.
            if (CommandType == "1" || CommandType == "2")
            {
                // These checks use IsNullOrEmpty because the times start as empty strings rather
                // than null. A value of "appstart=" therefore counts as missing.
                if (String.IsNullOrEmpty(AppointmentStartTime))
                {
                    if (DebugMode == "on")
                    {
                        Console.WriteLine("failed missing appointment start time parameter.");
                    }
                    return false;
                }
                if (String.IsNullOrEmpty(AppointmentEndTime))
                {
                    if (DebugMode == "on")
                    {
                        Console.WriteLine("failed missing appointment end time parameter.");
                    }
                    return false;
                }
            }
            //Email param required.
            if (Email == null)
            {
                if (DebugMode == "on")
                {
                    Console.WriteLine("failed missing email parameter.");
                }
                return false;
            }
            //Appointment ID to synchronize is required.
            if (AppointmentId == null)
            {
                if (DebugMode == "on")
                {
                    Console.WriteLine("no appointment ID found.");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// The usage text is built from the same key constants that parsing uses, so a renamed key
        /// shows up here as well.
        /// </summary>
        public void WriteUsage()
        {
            Console.WriteLine("Usage: googleinterface.exe key=value ...");
            Console.WriteLine("  " + c_commandType + "=N         0 config, 1 insert, 2 update, 3 delete, 4 run the google sync queue.");
            Console.WriteLine("  " + c_argFile + "=PATH         folder of the provider's google OAuth token (not needed with command=4).");
            Console.WriteLine("  " + c_email + "=EMAIL       the provider's google account, or XXX to take it from the appointment's provider.");
            Console.WriteLine("  " + c_appointmentId + "=ID  the chirowrite appointment to synchronize.");
            Console.WriteLine("  " + c_appointmentStart + "=DATE     the appointment start time (insert and update).");
            Console.WriteLine("  " + c_appointmentEnd + "=DATE       the appointment end time (insert and update).");
            Console.WriteLine("  " + c_extId + "=ID     the google event id, if known.");
            Console.WriteLine("  " + c_syncid + "=ID         the google_sync_queue row to mark.");
            Console.WriteLine("  " + c_argAppName + "=NAME         friendly application name.");
            Console.WriteLine("  " + c_debugMode + "=on          print and log each step.");
        }

        /// <summary>
        /// Any value the Guid constructor rejects, whether null or badly formed, is caught and
        /// returns Guid.Empty. A caller cannot tell a bad value apart from an all-zero one.
        /// </summary>
        private Guid ParseGuid(string strGuid)
        {
            Guid value = Guid.Empty;
            try
            {
                value = new Guid(strGuid);
            }
            catch
            {
                // Do nothing.
            }
            return value;
        }
    }
}
