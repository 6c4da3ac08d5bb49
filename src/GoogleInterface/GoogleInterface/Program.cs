/*
 * Runs as a console bridge between an appointment SQL Server database and a Google Calendar
 * account. A single run creates, moves or deletes one calendar event, or, in queue mode, replays
 * every unfinished row of google_sync_queue by launching itself once per row with that row's
 * stored arguments plus its sync id. Main parses the arguments, opens the shared connection in
 * gDBConnection1, and hands off to ExecuteTask or CheckGoogleQueue. ExecuteTask authorizes with
 * OAuth tokens kept under a store path, works on the "primary" calendar, and reports each outcome
 * through MarkAsCompleted, which advances a per-row retry status. Insert titles come from nine
 * per-office settings that SetGoogleCalendarSettings loads into static fields, so that call must
 * come before the title switches read them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using System.Data.SqlClient;
using System.Xml;
using melralin.solutions.swdbhelper;
using System.Diagnostics;

namespace GoogleInterface
{
    class Program
    {
        /// <summary>
        /// Captured once at startup from the process working directory, not from the executable's
        /// location. LogErrorToFile appends the log file name to it directly, and DataBaseConnect
        /// looks for the configuration file in its parent directory.
        /// </summary>
        private static string ApplicationStartPath = Environment.CurrentDirectory;
        /// <summary>
        /// Used both for the normal end of Main and for the early exit in ExecuteTask when no
        /// Google account can be resolved; invalid arguments and a failed connection exit with 1
        /// instead.
        /// </summary>
        private const int EXIT_CODE_SUCCESS = 0;
        /// <summary>
        /// The one connection shared by every database method in this class. It stays null until
        /// DataBaseConnect succeeds, and Main closes it before exiting; each reader opened on it is
        /// closed before the next command is issued.
        /// </summary>
        private static SqlConnection gDBConnection1;
        /// <summary>
        /// Set only when the debugmode argument equals exactly "on". It gates most console and
        /// log-file progress messages, though CheckGoogleQueue and several ExecuteTask messages are
        /// written regardless of it.
        /// </summary>
        private static bool bDebugMode ;

        private static string gLine1Variable1;
        private static string gLine1Variable2;
        private static string gLine1Variable3;
        private static string gLine2Variable1;
        private static string gLine2Variable2;
        private static string gLine2Variable3;
        private static string gSummaryVariable1;
        private static string gSummaryVariable2;
        private static string gSummaryVariable3;


        /// <summary>
        /// Maps the numeric command argument: "1" to "4" select Insert, Update, Delete and
        /// StandaloneSync. Any other non-null value falls back to Config, which runs authorization
        /// and the calendar list call but changes no event.
        /// </summary>
        private enum CommandAction
        {
            Config = 0,
            Insert = 1,
            Update = 2,
            Delete = 3,
            StandaloneSync = 4
        }

        /// <summary>
        /// Orchestrates one run: parse and check the arguments, connect, then dispatch either to
        /// the queue replay or to a single ExecuteTask call, and finally close the connection.
        /// Environment.Exit ends every path, so the exit code is 1 for invalid arguments or a
        /// failed connection and otherwise 0 unless an exception escapes.
        /// </summary>
        static void Main(string[] argsList)
        {
            
            SyncArguments syncArguments = new SyncArguments();
            syncArguments.ParseArguments(argsList);
            // The comparison is case-sensitive, so "On" or "ON" leaves debug output off.
            if (syncArguments.DebugMode == "on")
            {
                bDebugMode = true;
            }
            
            if (!syncArguments.ValidArguments())
            {
                syncArguments.WriteUsage();
                if (bDebugMode)
                {
                    Console.WriteLine("not valid: " + syncArguments.ToString());
                    LogErrorToFile("not valid: " + syncArguments.ToString());
                }
                // Waits for a key so an interactive user can read the usage text. Child processes
                // started by CheckGoogleQueue have redirected standard input, so they skip the
                // wait instead of blocking.
                if (!Console.IsInputRedirected)
                    Console.ReadKey();
                System.Environment.Exit(1);
            }
            // Without a command type the run does no database or calendar work and goes straight
            // to the exit below.
            if (syncArguments.CommandType != null)
            {
                // Must succeed before any command, since every later query runs on gDBConnection1.
                if (!DataBaseConnect())
                {
                    System.Environment.Exit(1);
                }
                // Starts as Config; any value other than "1" through "4" keeps it.
                CommandAction commandAction = CommandAction.Config;
                if (syncArguments.CommandType == "1")
                    commandAction = CommandAction.Insert;
                else if (syncArguments.CommandType == "2")
                    commandAction = CommandAction.Update;
                else if (syncArguments.CommandType == "3")
                    commandAction = CommandAction.Delete;
                else if (syncArguments.CommandType == "4")
                    commandAction = CommandAction.StandaloneSync;

                // Queue mode does no calendar work itself. Each queued row is executed by a child
                // process that re-enters Main with that row's stored arguments.
                if (commandAction == CommandAction.StandaloneSync)
                {
                  CheckGoogleQueue();
                }
                else
                {
                    // ExternalId from the command line is the Google event id when the caller
                    // knows it. SyncId is null for direct runs, and most queue-status updates are
                    // then skipped.
                    ExecuteTask(syncArguments.Email, syncArguments.OAuthFilePath, syncArguments.ExternalId, syncArguments.AppointmentId, syncArguments.AppointmentStartTime, syncArguments.AppointmentEndTime, commandAction, syncArguments.SyncId);
                }

            }

            // Still null when no command was given, because DataBaseConnect is never called in
            // that case.
            if (gDBConnection1 != null)
            {
                if (bDebugMode)
                {
                    Console.WriteLine("Closing Connection to Chirowrite.");
                    LogErrorToFile("Closing Connection to Chirowrite.");
                }
                gDBConnection1.Close();
            }
            if (bDebugMode)
            {
                Console.WriteLine("exit");
                LogErrorToFile("exit");
            }
            // Exits 0 even when ExecuteTask recorded a failure or caught an exception; outcomes
            // are recorded in the queue table, not in the exit code.
            System.Environment.Exit(EXIT_CODE_SUCCESS);

        }

        /// <summary>
        /// Performs one command: resolves the account email if needed, authorizes against Google,
        /// makes one authenticated calendar list call, then inserts, updates or deletes an event on
        /// the primary calendar. Only AggregateException is caught, which covers failures surfaced
        /// through .Result and .Wait(). Each of those calls comes before MarkAsCompleted in its
        /// branch, so a caught failure leaves the queue row unchanged for the next queue pass.
        /// </summary>
        private static void ExecuteTask(string UserEmail, string OAuthStorePath, string EventId, string AppointmentId, string StartTime, string EndTime, CommandAction action, string SyncId)
        {
            try
            {
                string szSql = null;
                SqlDataReader drReader = null;
                SqlCommand cmdReader = null;

                string visit_type = null;
                string first_name = null;
                string last_name = null;
                string patient_first_name = null;
                string patient_last_name = null;
                string body = null;


                string appt_title_patient = "";
                string appt_title_patient_fi = "";
                string appt_title_patient_last_fi = "";
                string appt_title_phone_number = "";
                string appt_title_visit_type = "";
                string appt_title_service_type = "";
                string appt_title_provider_name = "";
                string appt_title_appt_note = "";

                string line1 = "";
                string line2 = "";
                string desc = "";

                UserCredential credential;
                //check if should get email address
                    if (UserEmail == "XXX")
                    {
                        string userEmail = "";
                        bool bHasGoogle = false;
                        // If several rows match, the loop below keeps the last row's email; with
                        // no row, userEmail stays empty and the account counts as unresolved.
                        szSql = "select b.email_address from  appointments a, providers b  where a.provider_id = b.provider_id And a.appointment_id = @AppointmentId";
                        cmdReader = new SqlCommand(szSql, gDBConnection1);
                        cmdReader.Parameters.AddWithValue("@AppointmentId", AppointmentId);
                        drReader = cmdReader.ExecuteReader();
                        while (drReader.Read())
                        {
                            userEmail = Convert.ToString(drReader["email_address"]);
                        }
                        drReader.Close();

                        if (userEmail != "")
                        {
                            // This is a case-insensitive substring test, so any address containing
                            // "@gmail.com" passes.
                            if(userEmail.ToLower().Contains("@gmail.com"))
                            {
                                //check for file 
                                string[] sFiles = null; 
                                if (System.IO.Directory.Exists(OAuthStorePath))
                                {
                                    // Searches all subdirectories for a file whose name ends with
                                    // the address, and treats a match as proof that a stored token
                                    // exists for that account.
                                    sFiles =  System.IO.Directory.GetFiles(OAuthStorePath, "*" + userEmail, System.IO.SearchOption.AllDirectories);
                                }
                                 // sFiles is null only when the directory is missing. An existing
                                 // directory with no match gives an empty array, which leaves
                                 // bHasGoogle false without printing a message.
                                 if(sFiles != null)
                                 {
                                     if(sFiles.Length > 0)
                                     {
                                         // From here the looked-up address replaces the sentinel
                                         // and becomes the user key for AuthorizeAsync.
                                         UserEmail = userEmail;
                                         bHasGoogle = true;
                                     }

                                 }
                                 else
                                 {
                                     Console.WriteLine("There is no google token for this provider. Exiting...");
                                     LogErrorToFile("There is no google token for this provider. Exiting....");
                                     bHasGoogle = false;
                                 }
                                 
                                 if(sFiles != null)
                                 {
                                     sFiles = null;
                                 }
                            }else
                            {
                                Console.WriteLine("This email is not a google calendar email. Exiting...");
                                LogErrorToFile("This email is not a google calendar email. Exiting....");
                                bHasGoogle = false;
                            }

                        }


                        // Reached when the lookup failed for any reason: no provider email, a
                        // non-Gmail address, or no token file. The row is recorded as a failed
                        // attempt and the process exits 0 at once, so nothing after this block
                        // runs.
                        if (UserEmail == "XXX" || !bHasGoogle)
                        {
                            MarkAsCompleted(SyncId, EventId, false);
                            System.Environment.Exit(EXIT_CODE_SUCCESS);
                        }
                    }


                // client_secrets.json is opened relative to the working directory, so a child
                // process started from another directory will not find it.
                using (var stream = new FileStream("client_secrets.json",FileMode.Open,FileAccess.Read))
                {
                    Console.WriteLine("Beginning Auth..."); 
                    LogErrorToFile("Beginning Auth..."); 
                    // With the true flag, FileDataStore uses OAuthStorePath as given instead of a
                    // folder under application data. AuthorizeAsync reuses the token stored under
                    // UserEmail there and only starts a browser consent flow when none is usable;
                    // .Result blocks until it finishes and wraps any failure in
                    // AggregateException.
                    credential = GoogleWebAuthorizationBroker.AuthorizeAsync(GoogleClientSecrets.Load(stream).Secrets,new[] { CalendarService.Scope.Calendar },UserEmail,CancellationToken.None,new FileDataStore(OAuthStorePath, true)).Result;
                    
                    if (bDebugMode)
                    {

                        Console.WriteLine("ENd Auth...");
                        LogErrorToFile("ENd Auth...");
                    }
                }



                // The service attaches this credential to every calendar request made below.
                BaseClientService.Initializer Initializer = new BaseClientService.Initializer();
                Initializer.HttpClientInitializer = credential;  
                Initializer.ApplicationName = "Calendar API Sample"; 
                CalendarService Service = new CalendarService(Initializer);

                // Lists the account's calendars and blocks on .Result, and the empty loop keeps
                // nothing. The effect is one authenticated round trip that raises an
                // AggregateException here if the token or API access fails, before any event is
                // touched.
                var calendarList = Service.CalendarList.List().ExecuteAsync();  
                foreach (var entry in calendarList.Result.Items) 
                { }

                // All three event commands target the "primary" calendar of the authorized
                // account.
                switch (action) 
                {
                    case CommandAction.Insert:
                        // The settings must be loaded before the nine title switches below, which
                        // read the static fields that SetGoogleCalendarSettings fills.
                        if (bDebugMode)
                        {
                            Console.WriteLine("Getting admin settings...");
                            LogErrorToFile("Getting admin settings...");
                        }
                        // Get admin settings
                        SetGoogleCalendarSettings(AppointmentId);

                        if (bDebugMode)
                        {
                            Console.WriteLine("Creating an Event...");
                            LogErrorToFile("Creating an Event...");

                        }
                        // Guards against inserting the same appointment twice when an event id was
                        // passed in. A found event breaks out of the whole switch, so neither the
                        // appointment nor the queue row is updated. A missing event makes .Result
                        // throw an AggregateException, which is swallowed so insertion goes ahead.
                        try
                        {
                            var existingEvent = Service.Events.Get("primary", EventId).ExecuteAsync();
                            if (existingEvent.Result != null)
                            {
                                Console.WriteLine("Appointment Exists Already...");
                                LogErrorToFile("Appointment Exists Already...");
                                break;
                            }
                        }
                        catch (AggregateException aggEx) 
                        {
                            
                        }
                        
                        if (bDebugMode)
                        {
                            Console.WriteLine("Building appointment variables...");
                            LogErrorToFile("Building appointment variables...");
                        }
                        // One row is expected per appointment. The joins require a matching
                        // provider, patient and service type; without them no row is read and the
                        // parts keep their initial values: "" for the title strings and null for
                        // visit_type, the provider names and body.
                        szSql = "Select a.visit_type, a.body, b.first_name, b.last_name, c.first_name patient_first, c.last_name pattient_last, c.phone_1, c.mobile_phone_1, d.description service_desc from appointments a, providers b, patient c, service_type d where a.appointment_id = @AppointmentId and a.provider_id = b.provider_id and a.patient_id = c.patient_id and a.service_type_id = d.service_type_id ";
                        
                        cmdReader = new SqlCommand(szSql, gDBConnection1);
                        cmdReader.Parameters.AddWithValue("@AppointmentId", AppointmentId);
                        drReader = cmdReader.ExecuteReader();
                        while (drReader.Read())
                        {
                            // The key strings must match the column aliases in the query above
                            // exactly as spelled there.
                            patient_first_name = Convert.ToString(drReader["patient_first"]);
                            patient_last_name = Convert.ToString(drReader["pattient_last"]); 
                            appt_title_patient = patient_first_name + " " + patient_last_name;
                            // Example: "First" and "Last" give "First Last", "F. Last" and "First
                            // L.". An empty first name yields just the last name for the initial
                            // form, and an empty last name yields just the first name for the
                            // other.
                            appt_title_patient_fi = patient_first_name.Length > 0 ? patient_first_name[0] + ". " + patient_last_name : patient_last_name;
                            appt_title_patient_last_fi = patient_last_name.Length > 0 ? patient_first_name + " " + patient_last_name[0] + "." : patient_first_name;

                            // The mobile number is preferred. A value equal to the empty input
                            // mask "(___) ___-____" counts as blank, and when both numbers are
                            // blank the phone part stays "".
                            if(Convert.ToString(drReader["mobile_phone_1"]) != "" && Convert.ToString(drReader["mobile_phone_1"]) != "(___) ___-____")
                                appt_title_phone_number = Convert.ToString(drReader["mobile_phone_1"]);
                            else if(Convert.ToString(drReader["phone_1"]) != "" && Convert.ToString(drReader["phone_1"]) != "(___) ___-____")
                                appt_title_phone_number = Convert.ToString(drReader["phone_1"]);

                            appt_title_service_type = Convert.ToString(drReader["service_desc"]);
                            
                            visit_type = Convert.ToString(drReader["visit_type"]);
                            first_name = Convert.ToString(drReader["first_name"]);
                            last_name = Convert.ToString(drReader["last_name"]);
                            appt_title_provider_name = first_name + " " + last_name;
                            body = Convert.ToString(drReader["body"]);
                        }
                        drReader.Close();

                        



                        // Each of the nine switches appends one chosen part to its target, putting
                        // "; " in front only when the target already has text. Example: choices
                        // "Patient Name", "" and "Visit Type" give the patient name, "; ", then
                        // the visit type. An empty part chosen after text leaves a trailing "; ".
                        // An empty first part keeps the target empty, so the next part gets no
                        // separator.
                        switch(gLine1Variable1)
                        {
                            case "Patient Name": 
                                line1 += (line1 != "") ? "; " + appt_title_patient : appt_title_patient;
                                break;
                            case "First Initial Last Name": 
                                line1 += (line1 != "") ? "; " + appt_title_patient_fi : appt_title_patient_fi;
                                break;
                            case "First Name Last Initial":
                                line1 += (line1 != "") ? "; " + appt_title_patient_last_fi : appt_title_patient_last_fi;
                                break;
                            case "Phone Number": 
                                line1 += (line1 != "") ? "; " + appt_title_phone_number : appt_title_phone_number;
                                break;
                            case "Visit Type": 
                                line1 += (line1 != "") ? "; " + visit_type : visit_type;
                                break;
                            case "Service Type":
                                line1 += (line1 != "") ? "; " + appt_title_service_type : appt_title_service_type;
                                break;
                            case "Provider Name": 
                                line1 += (line1 != "") ? "; " + appt_title_provider_name : appt_title_provider_name;
                                break;
                            case "Appointment Note": 
                                line1 += (line1 != "") ? "; " + body : body;
                                break;
                            default: 
                                line1 += "";
                                break;
                        }

                        // Second choice for the summary line, with the same options and separator
                        // rule as the first.
                        switch(gLine1Variable2)
                        {
                            case "Patient Name": 
                                line1 += (line1 != "") ? "; " + appt_title_patient : appt_title_patient;
                                break;
                            case "First Initial Last Name": 
                                line1 += (line1 != "") ? "; " + appt_title_patient_fi : appt_title_patient_fi;
                                break;
                            case "First Name Last Initial":
                                line1 += (line1 != "") ? "; " + appt_title_patient_last_fi : appt_title_patient_last_fi;
                                break;
                            case "Phone Number": 
                                line1 += (line1 != "") ? "; " + appt_title_phone_number : appt_title_phone_number;
                                break;
                            case "Visit Type": 
                                line1 += (line1 != "") ? "; " + visit_type : visit_type;
                                break;
                            case "Service Type":
                                line1 += (line1 != "") ? "; " + appt_title_service_type : appt_title_service_type;
                                break;
                            case "Provider Name": 
                                line1 += (line1 != "") ? "; " + appt_title_provider_name : appt_title_provider_name;
                                break;
                            case "Appointment Note": 
                                line1 += (line1 != "") ? "; " + body : body;
                                break;
                            default: 
                                line1 += "";
                                break;
                        }

                        // Third and last choice for the summary line.
                        switch(gLine1Variable3)
                        {
                            case "Patient Name": 
                                line1 += (line1 != "") ? "; " + appt_title_patient : appt_title_patient;
                                break;
                            case "First Initial Last Name": 
                                line1 += (line1 != "") ? "; " + appt_title_patient_fi : appt_title_patient_fi;
                                break;
                            case "First Name Last Initial":
                                line1 += (line1 != "") ? "; " + appt_title_patient_last_fi : appt_title_patient_last_fi;
                                break;
                            case "Phone Number": 
                                line1 += (line1 != "") ? "; " + appt_title_phone_number : appt_title_phone_number;
                                break;
                            case "Visit Type": 
                                line1 += (line1 != "") ? "; " + visit_type : visit_type;
                                break;
                            case "Service Type":
                                line1 += (line1 != "") ? "; " + appt_title_service_type : appt_title_service_type;
                                break;
                            case "Provider Name": 
                                line1 += (line1 != "") ? "; " + appt_title_provider_name : appt_title_provider_name;
                                break;
                            case "Appointment Note": 
                                line1 += (line1 != "") ? "; " + body : body;
                                break;
                            default: 
                                line1 += "";
                                break;
                        }




                        // The location line is built from its own three settings under the same
                        // rules.
                        switch(gLine2Variable1)
                        {

                            case "Patient Name": 
                                line2 += (line2 != "") ? "; " + appt_title_patient : appt_title_patient;
                                break;
                            case "First Initial Last Name": 
                                line2 += (line2 != "") ? "; " + appt_title_patient_fi : appt_title_patient_fi;
                                break;
                            case "First Name Last Initial":
                                line2 += (line2 != "") ? "; " + appt_title_patient_last_fi : appt_title_patient_last_fi;
                                break;
                            case "Phone Number": 
                                line2 += (line2 != "") ? "; " + appt_title_phone_number : appt_title_phone_number;
                                break;
                            case "Visit Type": 
                                line2 += (line2 != "") ? "; " + visit_type : visit_type;
                                break;
                            case "Service Type":
                                line2 += (line2 != "") ? "; " + appt_title_service_type : appt_title_service_type;
                                break;
                            case "Provider Name": 
                                line2 += (line2 != "") ? "; " + appt_title_provider_name : appt_title_provider_name;
                                break;
                            case "Appointment Note": 
                                line2 += (line2 != "") ? "; " + body : body;
                                break;
                            default: 
                                line2 += "";
                                break;
                        }

                        // Second choice for the location line.
                        switch(gLine2Variable2)
                        {
                            case "Patient Name": 
                                line2 += (line2 != "") ? "; " + appt_title_patient : appt_title_patient;
                                break;
                            case "First Initial Last Name": 
                                line2 += (line2 != "") ? "; " + appt_title_patient_fi : appt_title_patient_fi;
                                break;
                            case "First Name Last Initial":
                                line2 += (line2 != "") ? "; " + appt_title_patient_last_fi : appt_title_patient_last_fi;
                                break;
                            case "Phone Number": 
                                line2 += (line2 != "") ? "; " + appt_title_phone_number : appt_title_phone_number;
                                break;
                            case "Visit Type": 
                                line2 += (line2 != "") ? "; " + visit_type : visit_type;
                                break;
                            case "Service Type":
                                line2 += (line2 != "") ? "; " + appt_title_service_type : appt_title_service_type;
                                break;
                            case "Provider Name": 
                                line2 += (line2 != "") ? "; " + appt_title_provider_name : appt_title_provider_name;
                                break;
                            case "Appointment Note": 
                                line2 += (line2 != "") ? "; " + body : body;
                                break;
                            default: 
                                line2 += "";
                                break;
                        }

                        // Third choice for the location line.
                        switch(gLine2Variable3)
                        {
                            case "Patient Name": 
                                line2 += (line2 != "") ? "; " + appt_title_patient : appt_title_patient;
                                break;
                            case "First Initial Last Name": 
                                line2 += (line2 != "") ? "; " + appt_title_patient_fi : appt_title_patient_fi;
                                break;
                            case "First Name Last Initial":
                                line2 += (line2 != "") ? "; " + appt_title_patient_last_fi : appt_title_patient_last_fi;
                                break;
                            case "Phone Number": 
                                line2 += (line2 != "") ? "; " + appt_title_phone_number : appt_title_phone_number;
                                break;
                            case "Visit Type": 
                                line2 += (line2 != "") ? "; " + visit_type : visit_type;
                                break;
                            case "Service Type":
                                line2 += (line2 != "") ? "; " + appt_title_service_type : appt_title_service_type;
                                break;
                            case "Provider Name": 
                                line2 += (line2 != "") ? "; " + appt_title_provider_name : appt_title_provider_name;
                                break;
                            case "Appointment Note": 
                                line2 += (line2 != "") ? "; " + body : body;
                                break;
                            default: 
                                line2 += "";
                                break;
                        }




                        switch (gSummaryVariable1)
                        {

                            case "Patient Name":
                                desc += (desc != "") ? "; " + appt_title_patient : appt_title_patient;
                                break;
                            case "First Initial Last Name":
                                desc += (desc != "") ? "; " + appt_title_patient_fi : appt_title_patient_fi;
                                break;
                            case "First Name Last Initial":
                                desc += (desc != "") ? "; " + appt_title_patient_last_fi : appt_title_patient_last_fi;
                                break;
                            case "Phone Number":
                                desc += (desc != "") ? "; " + appt_title_phone_number : appt_title_phone_number;
                                break;
                            case "Visit Type":
                                desc += (desc != "") ? "; " + visit_type : visit_type;
                                break;
                            case "Service Type":
                                desc += (desc != "") ? "; " + appt_title_service_type : appt_title_service_type;
                                break;
                            case "Provider Name":
                                desc += (desc != "") ? "; " + appt_title_provider_name : appt_title_provider_name;
                                break;
                            case "Appointment Note":
                                desc += (desc != "") ? "; " + body : body;
                                break;
                            default:
                                desc += "";
                                break;
                        }

                        // Second choice for the description text.
                        switch (gSummaryVariable2)
                        {
                            case "Patient Name":
                                desc += (desc != "") ? "; " + appt_title_patient : appt_title_patient;
                                break;
                            case "First Initial Last Name":
                                desc += (desc != "") ? "; " + appt_title_patient_fi : appt_title_patient_fi;
                                break;
                            case "First Name Last Initial":
                                desc += (desc != "") ? "; " + appt_title_patient_last_fi : appt_title_patient_last_fi;
                                break;
                            case "Phone Number":
                                desc += (desc != "") ? "; " + appt_title_phone_number : appt_title_phone_number;
                                break;
                            case "Visit Type":
                                desc += (desc != "") ? "; " + visit_type : visit_type;
                                break;
                            case "Service Type":
                                desc += (desc != "") ? "; " + appt_title_service_type : appt_title_service_type;
                                break;
                            case "Provider Name":
                                desc += (desc != "") ? "; " + appt_title_provider_name : appt_title_provider_name;
                                break;
                            case "Appointment Note":
                                desc += (desc != "") ? "; " + body : body;
                                break;
                            default:
                                desc += "";
                                break;
                        }

                        // Third choice for the description text.
                        switch (gSummaryVariable3)
                        {
                            case "Patient Name":
                                desc += (desc != "") ? "; " + appt_title_patient : appt_title_patient;
                                break;
                            case "First Initial Last Name":
                                desc += (desc != "") ? "; " + appt_title_patient_fi : appt_title_patient_fi;
                                break;
                            case "First Name Last Initial":
                                desc += (desc != "") ? "; " + appt_title_patient_last_fi : appt_title_patient_last_fi;
                                break;
                            case "Phone Number":
                                desc += (desc != "") ? "; " + appt_title_phone_number : appt_title_phone_number;
                                break;
                            case "Visit Type":
                                desc += (desc != "") ? "; " + visit_type : visit_type;
                                break;
                            case "Service Type":
                                desc += (desc != "") ? "; " + appt_title_service_type : appt_title_service_type;
                                break;
                            case "Provider Name":
                                desc += (desc != "") ? "; " + appt_title_provider_name : appt_title_provider_name;
                                break;
                            case "Appointment Note":
                                desc += (desc != "") ? "; " + body : body;
                                break;
                            default:
                                desc += "";
                                break;
                        }


                            
                            var newEvent = new Event();
                            
                            // When no setting produced any text, for example because the office
                            // has no scheduler_settings row and all nine fields are null, the
                            // title falls back to the visit type. The location then becomes "In
                            // Office; " plus the provider name, and no description is set.
                            if(line1 == "" && line2 == "" && desc == "")
                            {
                                newEvent.Summary = visit_type;
                                newEvent.Location = "In Office; " + appt_title_provider_name;
                            }
                            else
                            {
                                newEvent.Summary = line1;
                                newEvent.Location = line2;
                                newEvent.Description = desc;
                            }
                                
                            // Set Event structure
                            EventDateTime start = new EventDateTime(); 
                            EventDateTime end = new EventDateTime();
                           
                            // Convert.ToDateTime parses with the current culture, so StartTime and
                            // EndTime must be in a format that culture accepts, or a
                            // FormatException is thrown.
                            start.DateTime = Convert.ToDateTime(StartTime);
                            newEvent.Start = start;
                            end.DateTime = Convert.ToDateTime(EndTime);
                            newEvent.End = end;
                            if (bDebugMode)
                            {
                                Console.WriteLine("Inserting an Event into Calendar...");
                                LogErrorToFile("Inserting an Event into Calendar...");

                            }    
                            
                            // Inser Event into Google Calendar
                            var myEvent = Service.Events.Insert(newEvent,"primary").Execute();
                            // The insert above uses Execute, which runs synchronously, so its
                            // failures arrive unwrapped rather than as the AggregateException the
                            // outer catch handles.
                            if (bDebugMode)
                            {
                                Console.WriteLine("Created Event Id: " + myEvent.Id);
                                LogErrorToFile("Created Event Id: " + myEvent.Id);
                            }
                            // On success the new Google id is written both to the appointment row
                            // and to the queue row. That queue row is how a later Update or Delete
                            // for the same appointment can find the id through GetEventId.
                            if (myEvent != null)
                            {
                                // SET External event id here
                                EventId = myEvent.Id;
                                UpdateAppointments(AppointmentId, EventId);
                                if (SyncId != null)
                                    MarkAsCompleted(SyncId, EventId, true);
                            }
                            else
                            {
                                if (SyncId != null)
                                    MarkAsCompleted(SyncId, EventId, false);
                            }
                        break;
                    case CommandAction.Update:
                        if (bDebugMode)
                        {
                            Console.WriteLine("Executing Event Update request...");
                            LogErrorToFile("Executing Event Update request...");
                        }
                        // Without an id from the command line, the id is recovered from the newest
                        // earlier insert queued for this appointment. GetEventId returns "" when
                        // no such insert exists.
                        if (String.IsNullOrEmpty(EventId))
                        {
                            EventId = GetEventId(SyncId, AppointmentId);
                        }
                        // After the lookup EventId is never null, so this test separates a found
                        // id from a missing one.
                        if (EventId != String.Empty)
                        {
                            // Fetches the whole event first because Update replaces the entire
                            // resource. This way the summary, location and description are kept
                            // and only start and end change.
                            var updateEvent = Service.Events.Get("primary", EventId).ExecuteAsync().Result;
                            updateEvent.Start = new EventDateTime();
                            updateEvent.Start.DateTime = Convert.ToDateTime(StartTime);
                            updateEvent.End = new EventDateTime();
                            updateEvent.End.DateTime = Convert.ToDateTime(EndTime);
                            Service.Events.Update(updateEvent, "primary", EventId).ExecuteAsync().Wait();

                            // The queue row records the same id, which the update does not change.
                            if (SyncId != null)
                                MarkAsCompleted(SyncId, EventId, true);
                        }
                        else
                        {
                            if (SyncId != null)
                                MarkAsCompleted(SyncId, EventId, false);
                        }
                        break;
                    // Recovers a missing id the same way as the Update branch.
                    case CommandAction.Delete:
                        if (String.IsNullOrEmpty(EventId))
                        {
                            EventId = GetEventId(SyncId, AppointmentId);
                        }
                        if (EventId != String.Empty)
                        {
                            if (EventId.Length > 0)
                            {
                                if (bDebugMode)
                                {
                                    Console.WriteLine("Executing Event Delete request...");
                                    LogErrorToFile("Executing Event Delete request...");
                                }
                                // .Wait() rethrows a failed delete as AggregateException, which
                                // the outer catch handles before the queue row is marked.
                                Service.Events.Delete("primary", EventId).ExecuteAsync().Wait();

                                if (SyncId != null)
                                    MarkAsCompleted(SyncId, EventId, true);
                            }
                        }
                        else
                        {
                            if (bDebugMode)
                            {
                                Console.WriteLine("No Event Id Found");
                                LogErrorToFile("No Event Id Found");
                            }
                            // The failure is recorded with an empty id, since MarkAsCompleted
                            // stores every missing id as "".
                            if (SyncId != null)
                                MarkAsCompleted(SyncId, EventId, false);
                        }
                        break;

                    // Config and any unmatched command end up here after authorization. The only
                    // lasting effect of such a run is the token that authorization may have saved
                    // in the store.
                    default:
                        if (bDebugMode)
                        {
                            Console.WriteLine("Config Complete");
                            LogErrorToFile("Config Complete");
                        }
                        break;
                }
                if (bDebugMode)
                {
                    Console.WriteLine("Action Complete...");
                    LogErrorToFile("Action Complete...");
                }
                }
            
            catch (AggregateException aggregateException)
            {
                // Each inner error message is shown only in debug mode. In normal runs the failure
                // is silent apart from the queue row keeping its previous status.
                foreach (var e in aggregateException.InnerExceptions)
                {
                    if (bDebugMode)
                    {
                        Console.WriteLine("ERROR: " + e.Message);
                        LogErrorToFile("ERROR: " + e.Message);
                    }
                }
            }
            if (bDebugMode)
            {
                Console.WriteLine("Exiting!...");
                LogErrorToFile("Exiting!...");
            }

        }

        /// <summary>
        /// Appends a local timestamp line in the current culture's default format, then the message
        /// line, creating the file if it does not exist. Every exception is swallowed, so logging
        /// can never end a run.
        /// </summary>
        static void LogErrorToFile(string ErrorText)
        {
            try
            {
                StreamWriter sw = new StreamWriter(ApplicationStartPath + "GoogleError.txt", true);
                sw.Write(System.DateTime.Now.ToString());
                sw.WriteLine();
                sw.Write(ErrorText);
                sw.WriteLine();
                sw.Close();
                sw = null;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Stores the Google event id on the appointment row. A null id is written as "", while ""
        /// or the literal text "null" is written as SQL NULL.
        /// </summary>
        private static void UpdateAppointments(string AppointmentId, string ExternalId)
        {
            string szSql = null;
            SqlCommand cmd = new SqlCommand();

            object externalValue = ExternalId ?? "";
            if (ExternalId == "null" || ExternalId == "")
                externalValue = DBNull.Value;

            szSql = "Update appointments set ext_event_id=@ExternalId where appointment_id=@AppointmentId";
            
            // Allows 90 seconds instead of the 30-second default command timeout.
            cmd.CommandTimeout = 90;
            cmd.CommandText = szSql;
            cmd.Connection = gDBConnection1;
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.AddWithValue("@ExternalId", externalValue);
            cmd.Parameters.AddWithValue("@AppointmentId", AppointmentId);
            
            cmd.ExecuteNonQuery();
            
            cmd.Parameters.Clear();
        }

        /// <summary>
        /// Records the outcome of one queue row and moves its retry state. A success sets
        /// 'complete'. A failure reads the current status and advances it one step, so
        /// CheckGoogleQueue keeps picking the row up until it reaches 'complete'.
        /// </summary>
        private static void MarkAsCompleted(string SyncId, string ExternalId, bool bSuccessful)
        {
            string szSql = null;
            SqlCommand cmd = new SqlCommand();

            string status = "NULL";
            if (bSuccessful)
            {
                status = "'complete'";
            }
            else
            {
                string prevStatus = GetStatus(SyncId);
                // The checks run in order on the stored status text: 'attempt1' becomes
                // 'attempt2', 'attempt2' becomes 'attempt3', and 'attempt3' becomes 'complete';
                // null, empty or anything else becomes 'attempt1'. A row that fails on every pass
                // goes null, attempt1, attempt2, attempt3, complete, so it is retried no more
                // after its fourth failure.
                if (prevStatus.Contains("1"))
                    status = "'attempt2'";
                else if (prevStatus.Contains("2"))
                    status = "'attempt3'";
                else if (prevStatus.Contains("3"))
                    status = "'complete'";
                else
                    status = "'attempt1'";
            }

            // Unlike UpdateAppointments, every missing id is stored here as an empty string, never
            // as SQL NULL.
            if (ExternalId == null || ExternalId == "null" || ExternalId == "")
                ExternalId = "";

            // Only the status is spliced into the SQL text, and it is always one of the quoted
            // literals chosen above; the id values are passed as parameters.
            szSql = "Update google_sync_queue set status=" + status + ", ext_event_id=@ExternalId where sync_id=@SyncId";

            cmd.CommandTimeout = 90;
            cmd.CommandText = szSql;
            cmd.Connection = gDBConnection1;
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.AddWithValue("@ExternalId", ExternalId);
            cmd.Parameters.AddWithValue("@SyncId", SyncId);

            cmd.ExecuteNonQuery();

            cmd.Parameters.Clear();
        }

        /// <summary>
        /// Reads the database server name from the value attribute of the appSettings entry keyed
        /// "dbserver", in an XML configuration file in the parent of the working directory, then
        /// opens gDBConnection1 with it. Any failure returns false instead of throwing, including a
        /// missing file or entry: SelectSingleNode then returns null and the attribute access
        /// throws into the catch.
        /// </summary>
        private static bool DataBaseConnect()
        {
            string szConnect= null;
            XmlDocument xDoc = new XmlDocument();
            XmlAttribute attr = null;


            string ChirowritePath = ApplicationStartPath;

            try
            {
                 ChirowritePath = System.IO.Directory.GetParent(ChirowritePath).ToString();

                xDoc.Load(Path.Combine(ChirowritePath, "chirowrite.exe.config"));

                attr = xDoc.SelectSingleNode("configuration/appSettings/add[@key = 'dbserver']").Attributes["value"];

                if (attr != null)
                {
                    // The database name and login are fixed in this string; only the server name
                    // comes from the configuration file.
                    szConnect = "Server=" + attr.Value + ";Database=chirowrite;UID=sa;Password=YOUR_DB_PASSWORD";
                    gDBConnection1 = new SqlConnection(szConnect);
                    gDBConnection1.Open();
                }
                else
                {
                    // Diagnostics in this method go only to the console, not to the log file.
                    if (bDebugMode)
                    {
                        Console.WriteLine("Did not find DB server.");

                    }
                    return false;

                }





                return true;

            }
            catch (Exception Ex)
            {
                if (bDebugMode)
                {
                    Console.WriteLine(Ex.ToString());
                }
                return false;
            }
        }

        /// <summary>
        /// Reads every queue row not yet complete, lowest sync_id first, into parallel lists and
        /// closes the reader. For each row it then starts a hidden child copy of this program with
        /// the row's stored arguments plus syncid="&lt;id&gt;", and waits for that child to exit
        /// before starting the next. Each child records its own outcome in the queue row through
        /// MarkAsCompleted, so this method never changes a status itself.
        /// </summary>
        public static void CheckGoogleQueue()
        {
            string szSql = null;
            SqlDataReader drReader = null;
            ArrayList sArguments = new ArrayList();
            ArrayList sAppointments = new ArrayList();
            ArrayList sEvents = new ArrayList();
            ArrayList sSyncs = new ArrayList();

            // The date test sits in the LEFT OUTER JOIN condition, so it only decides which
            // appointment rows join; every queue row passing the WHERE clause is returned.
            // DateTime.Today in the "u" format starts with the yyyy-MM-dd date, and Substring(0,
            // 10) keeps only that part for the string comparison with start_dt.
            szSql = "Select g.sync_id, g.arguments, g.appointment_id, g.ext_event_id FROM google_sync_queue g LEFT OUTER JOIN appointments a ON g.appointment_id=a.appointment_id and a.start_dt>'" + DateTime.Today.ToString("u").Substring(0, 10) + "' WHERE (g.status!='complete' or g.status is null) Order by sync_id ASC";
            drReader = dbHelper.ExecuteReader(gDBConnection1, CommandType.Text, szSql);

            // The four lists stay index-aligned, position n in each holding the nth row, and the
            // loop below relies on that through counter. Only sSyncs and sArguments are read
            // afterwards.
            while (drReader.Read())
            {
                sSyncs.Add(Convert.ToString(drReader["sync_id"]));
                sArguments.Add(Convert.ToString(drReader["arguments"]));
                sAppointments.Add(Convert.ToString(drReader["appointment_id"]));
                sEvents.Add(Convert.ToString(drReader["ext_event_id"]));
            }
            drReader.Close();
            

            // When no row is pending, nothing is launched and the method returns at once.
            if (sSyncs.Count > 0)
            {
                int counter = 0;
                string strCmdText = null;
                
                foreach (string sSyncId in sSyncs) //start the individual tasks
                {
                    System.Diagnostics.ProcessStartInfo procInfo = new System.Diagnostics.ProcessStartInfo();

                    // Example: stored arguments "X" and sync id 57 give the command line X
                    // syncid="57", so the child's SyncId points back at this row.
                    strCmdText = (string)sArguments[counter] + " syncid=\"" + sSyncId + "\"";
                    procInfo.FileName = "googleinterface.exe";
                    procInfo.Arguments = strCmdText;
                    procInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    // With redirected input, the child sees Console.IsInputRedirected as true, so
                    // its invalid-arguments path in Main exits without waiting for a key.
                    procInfo.RedirectStandardInput = true;
                    LogErrorToFile("START GoogleSync");
                    LogErrorToFile(procInfo.FileName);
                    LogErrorToFile(procInfo.Arguments);
                    Process process = System.Diagnostics.Process.Start(procInfo);
                    // Waiting keeps the runs strictly sequential. Queue rows for one appointment
                    // are therefore applied in sync_id order, and an Update can find the event id
                    // that its earlier Insert stored.
                    process.WaitForExit();
                    procInfo = null;
                    strCmdText = null;

                    counter++;
                }
            }
        }

        /// <summary>
        /// Recovers the event id created by the newest insert (command=1) queued for this
        /// appointment before the current sync row. Only rows with a smaller sync_id count, and the
        /// first row in descending order is read. Example: inserts at sync 10 and 14 and an update
        /// at sync 20 return the id stored on row 14. Returns "" when there is no such row or its
        /// ext_event_id is NULL, since Convert.ToString turns DBNull into "".
        /// </summary>
        private static String GetEventId(string SyncId, string AppointmentId)
        {
            string szSql = null;
            SqlDataReader drReader = null;

            string eventId = String.Empty;
            szSql = "Select ext_event_id FROM google_sync_queue "
                    + " WHERE command=1 and appointment_id=@AppointmentId"
                            + " and sync_id < @SyncId Order by sync_id DESC";

            SqlCommand cmd = new SqlCommand(szSql, gDBConnection1);
            cmd.Parameters.AddWithValue("@AppointmentId", AppointmentId);
            cmd.Parameters.AddWithValue("@SyncId", SyncId);
            drReader = cmd.ExecuteReader();

            if (drReader.Read())
            {
                eventId = Convert.ToString(drReader["ext_event_id"]);
            }
            drReader.Close();
            return eventId;
        }

        /// <summary>
        /// Returns the row's raw status text, or "" when the row is missing or the status is NULL.
        /// MarkAsCompleted treats "" as no previous attempt.
        /// </summary>
        private static String GetStatus(string SyncId)
        {
            string szSql = null;
            SqlDataReader drReader = null;

            string status = String.Empty;
            szSql = "Select status FROM google_sync_queue "
                    + " WHERE sync_id = @SyncId";

            SqlCommand cmd = new SqlCommand(szSql, gDBConnection1);
            cmd.Parameters.AddWithValue("@SyncId", SyncId);
            drReader = cmd.ExecuteReader();

            if (drReader.Read())
            {
                status = Convert.ToString(drReader["status"]);
            }
            drReader.Close();
            return status;
        }

        /// <summary>
        /// Copies the nine title settings of the appointment's office into the static fields read
        /// by ExecuteTask's Insert branch. Without a matching row the fields keep their previous
        /// values, which in a single-command run are null, so the event falls back to the
        /// visit-type title. NULL columns become "", which likewise matches no option.
        /// </summary>
        private static void SetGoogleCalendarSettings(string AppointmentId)
        {
            string szSql = null;
            SqlDataReader drReader = null;


            szSql = "Select b.google_appt_line1_var1, b.google_appt_line1_var2, b.google_appt_line1_var3, b.google_appt_line2_var1, b.google_appt_line2_var2, b.google_appt_line2_var3, b.google_appt_summary_var1, b.google_appt_summary_var2, b.google_appt_summary_var3 FROM appointments a, scheduler_settings b WHERE a.office_id = b.office_id and a.appointment_id = @AppointmentId";

            SqlCommand cmd = new SqlCommand(szSql, gDBConnection1);
            cmd.Parameters.AddWithValue("@AppointmentId", AppointmentId);
            drReader = cmd.ExecuteReader();
            if (drReader.Read())
            {
                gLine1Variable1 = Convert.ToString(drReader["google_appt_line1_var1"]);
                gLine1Variable2 = Convert.ToString(drReader["google_appt_line1_var2"]);
                gLine1Variable3 = Convert.ToString(drReader["google_appt_line1_var3"]);
                gLine2Variable1 = Convert.ToString(drReader["google_appt_line2_var1"]);
                gLine2Variable2 = Convert.ToString(drReader["google_appt_line2_var2"]);
                gLine2Variable3 = Convert.ToString(drReader["google_appt_line2_var3"]);
                gSummaryVariable1 = Convert.ToString(drReader["google_appt_summary_var1"]);
                gSummaryVariable2 = Convert.ToString(drReader["google_appt_summary_var2"]);
                gSummaryVariable3 = Convert.ToString(drReader["google_appt_summary_var3"]);
            }
            drReader.Close();
        }
    }
}
