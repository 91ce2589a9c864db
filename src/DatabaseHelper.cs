/*
 * Reads utility and interface settings from SQL Server and runs the automatic first-response steps
 * for new outage calls. The setting lookups bind their filters as parameters and pass each command
 * to GetDataStringValue, which turns the first cell of the first row into a string, or into an
 * empty string when that cell can't be used. SendCrewNotificationEmail, SendCrewNotificationCall
 * and SendDispatcherNotificationCall each pass the same chain of gates: a utility code, a host
 * site, a first-call check and a schedule window. Only after a message is queued or a call
 * succeeds do they write a note, build an initial repair group, dispatch it and mark the utility's
 * dispatch instructions. The key-account and urgent helpers set the static
 * Database.ConnectionString before any lookup, so they change state shared with every later query.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using LANSARA.Library.BizObjects;
using EmailHelper = LANSARA.Library.BizObjects.EmailHelper;

namespace SelvoLix
{
    public class DatabaseHelper
    {
        /// <summary>
        /// The member name itself goes into the InterfaceType column through ToString, so renaming
        /// a member changes which rows match.
        /// </summary>
        public enum InterfaceType
        {
            OMS,
            AMI,
            CIS,
            IVR,
        }


        /// <summary>
        /// Counts enabled InterfaceSetting rows for the utility, setting and interface type, with
        /// no filter on version. With the default argument a call with two arguments checks OMS
        /// rows.
        /// </summary>
        public static bool GetInterfaceSettingExists(string UtilityId, string Setting, InterfaceType interfaceType = InterfaceType.OMS)
        {
            int count;
            using (var da = new DataAccess())
            {
                var sql = "select Count(*) from InterfaceSetting Where UtilityId = @UtilityId" +
                          " and Setting = @Setting and Enabled = '1'  and InterfaceType = @InterfaceType ";
                using (var cmd = new SqlCommand(sql))
                {
                    // A null id or setting is sent as an empty string, not DBNull, so the query
                    // still runs and simply matches rows stored with an empty value.
                    cmd.Parameters.AddWithValue("@UtilityId", UtilityId ?? string.Empty);
                    cmd.Parameters.AddWithValue("@Setting", Setting ?? string.Empty);
                    cmd.Parameters.AddWithValue("@InterfaceType", interfaceType.ToString());
                    count = da.runSqlCommandScalar<int>(cmd);
                }
            }

            // Any number of enabled matches counts as present. Duplicate rows don't change the
            // answer.
            return count > 0;
        }

        /// <summary>
        /// Returns the Expression column of an enabled matching row, or an empty string when none
        /// matches or the value is NULL. The query has no ORDER BY, so with several matches the row
        /// SQL Server happens to return first wins.
        /// </summary>
        public static string GetInterfaceSettingExpression(string UtilityId, string Setting,
            InterfaceType interfaceType = InterfaceType.OMS)
        {
            using (var cmd = new SqlCommand("select Expression from InterfaceSetting Where UtilityId = @UtilityId" +
                                            " and Setting = @Setting and Enabled = '1'  and InterfaceType = @InterfaceType "))
            {
                cmd.Parameters.AddWithValue("@UtilityId", UtilityId ?? string.Empty);
                cmd.Parameters.AddWithValue("@Setting", Setting ?? string.Empty);
                cmd.Parameters.AddWithValue("@InterfaceType", interfaceType.ToString());
                return GetDataStringValue(cmd);
            }

        }

        /// <summary>
        /// Reads the DefaultProblemCodeFromIVR value of the OutageCall settings for one utility. A
        /// missing row gives an empty string, not null.
        /// </summary>
        public static string GetDefaultProblemCodeSettingValue(string UtilityId)
        {
            using (var cmd = new SqlCommand("SELECT [Value] FROM [UtilitySettings] WHERE [UtilityID] = @UtilityId" +
                                            " AND [Type] = 'OutageCall' AND Setting = 'DefaultProblemCodeFromIVR'"))
            {
                cmd.Parameters.AddWithValue("@UtilityId", UtilityId ?? string.Empty);
                return GetDataStringValue(cmd);
            }

        }

        /// <summary>
        /// Runs caller-built SQL text as given, with no parameters added, and converts the first
        /// cell the same way as the parameterised lookups.
        /// </summary>
        public static string GetDataStringValue(string sql)
        {
            using (var cmd = new SqlCommand(sql))
            {
                return GetDataStringValue(cmd);
            }
        }

        /// <summary>
        /// Shared converter for every single-value lookup here. It opens its own DataAccess for
        /// each call and never returns null.
        /// </summary>
        private static string GetDataStringValue(SqlCommand cmd)
        {
            var response = "";
            using (var da = new DataAccess())
            {
                var dt = da.runSqlCommand(cmd);
                // A null table or zero rows leaves the empty-string result in place.
                if (dt != null && dt.Rows.Count > 0)
                {
                    var dr = dt.Rows[0];
                    if (dr[0] != null)
                    {
                        if (dr[0] != DBNull.Value)
                        {
                            // Only string, int, Guid and DateTime cells are converted. Any other
                            // type, such as decimal or bit, falls through the switch and yields an
                            // empty string, the same as a NULL cell.
                            switch (dr[0].GetType().ToString())
                            {
                                case  "System.String" :
                                case "System.Int32":
                                case "System.Guid":
                                    response = dr[0].ToString();
                                    break;
                                case "System.DateTime":
                                    // DateTime values use the sortable "s" pattern,
                                    // yyyy-MM-ddTHH:mm:ss, so the result doesn't depend on the
                                    // current culture.
                                    response = ((DateTime)dr[0]).ToString("s");
                                    break;
                            }
                        }
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Same lookup as the overload with a default type, plus a filter on InterfaceVersion. A
        /// null version is matched as an empty string.
        /// </summary>
        public static string GetInterfaceSettingExpression(string UtilityId, string Setting,
            InterfaceType interfaceType, string interfaceVersion)
        {
            using (var cmd = new SqlCommand("select Expression from InterfaceSetting Where UtilityId = @UtilityId" +
                                            " and Setting = @Setting and Enabled = '1'  and InterfaceType = @InterfaceType" +
                                            "  and InterfaceVersion = @InterfaceVersion "))
            {
                cmd.Parameters.AddWithValue("@UtilityId", UtilityId ?? string.Empty);
                cmd.Parameters.AddWithValue("@Setting", Setting ?? string.Empty);
                cmd.Parameters.AddWithValue("@InterfaceType", interfaceType.ToString());
                cmd.Parameters.AddWithValue("@InterfaceVersion", interfaceVersion ?? string.Empty);
                return GetDataStringValue(cmd);
            }

        }

        /// <summary>
        /// Existence check that matches the version as well. The SQL text is built before the
        /// connection opens, but the steps are otherwise the same as in the overload without a
        /// version.
        /// </summary>
        public static bool GetInterfaceSettingExists(string UtilityId, string Setting, InterfaceType interfaceType,
            string interfaceVersion)
        {
            var sql = "select Count(*) from InterfaceSetting Where UtilityId = @UtilityId and Setting = @Setting" +
                      " and Enabled = '1'  and InterfaceType = @InterfaceType" +
                      "  and InterfaceVersion = @InterfaceVersion ";
            int count;
            using (var da = new DataAccess())
            {
                using (var cmd = new SqlCommand(sql))
                {
                    cmd.Parameters.AddWithValue("@UtilityId", UtilityId ?? string.Empty);
                    cmd.Parameters.AddWithValue("@Setting", Setting ?? string.Empty);
                    cmd.Parameters.AddWithValue("@InterfaceType", interfaceType.ToString());
                    cmd.Parameters.AddWithValue("@InterfaceVersion", interfaceVersion ?? string.Empty);
                    count = da.runSqlCommandScalar<int>(cmd);
                }
            }

            return count > 0;
        }

        /// <summary>
        /// Asks the CountInConsumerColumn procedure how often the consumer appears for the utility.
        /// </summary>
        public static bool IsfirstInConsumerColumn(Guid ConsumerId, string utilityId)
        {
            int count;
            using (var da = new DataAccess())
            {
                using (var cmd = new SqlCommand
                {
                    CommandType = CommandType.StoredProcedure,
                    CommandText = "CountInConsumerColumn"
                })
                {
                    cmd.Parameters.AddWithValue("@ConsumerId", ConsumerId);
                    cmd.Parameters.AddWithValue("@UtilityId", utilityId);
                    count = da.runSqlCommandScalar<int>(cmd);
                }
            }

            // A count of zero, or any negative value, is read as "first". A count of 1 or more
            // gives false.
            return count <= 0;
        }

        /// <summary>
        /// Returns the Expression of one matching CodeTable row. top(1) limits the result without
        /// ordering, so with duplicate codes the chosen row isn't fixed.
        /// </summary>
        public static string GetCodeTableExpression(string utilityId, string codeType, string code)
        {
            using (var cmd = new SqlCommand("select top(1) Expression from CodeTable Where UtilityId = @UtilityId" +
                                            " and codeType = @CodeType and code = @Code"))
            {
                cmd.Parameters.AddWithValue("@UtilityId", utilityId ?? string.Empty);
                cmd.Parameters.AddWithValue("@CodeType", codeType ?? string.Empty);
                cmd.Parameters.AddWithValue("@Code", code ?? string.Empty);
                return GetDataStringValue(cmd);
            }
        }

        /// <summary>
        /// Decides from the utility's DispatchInstructions text whether in-office or link handling
        /// is on.
        /// </summary>
        public static bool GetInOfficeLink(string utilityId)
        {
            string DispatchInstructions;
            // coalesce turns a NULL column into an empty string. An unknown utility also ends in
            // an empty string through GetDataStringValue, so ToUpper never sees null here.
            using (var cmd = new SqlCommand("select top(1) coalesce(DispatchInstructions, '') from Utility (nolock) Where UtilityId = @UtilityId "))
            {
                cmd.Parameters.AddWithValue("@UtilityId", utilityId ?? string.Empty);
                DispatchInstructions = GetDataStringValue(cmd).ToUpper();
            }

            // The check ignores case because the text was upper-cased: "Linked: x" becomes
            // "LINKED: X", contains LINK, and returns true. Text with neither word returns false.
            return DispatchInstructions.Contains("LINK") || DispatchInstructions.Contains("INOFFICE");
        }

        /// <summary>
        /// Emails the crew for an initial outage call and then dispatches it. Every step after the
        /// gates depends on the message being queued. Nothing is returned, so callers can't tell
        /// whether anything ran.
        /// </summary>
        public static void SendCrewNotificationEmail(Guid OutageCallID, string utilityId)
        {
            var currentUtility = CurrentUtilityInfo.GetUtility(utilityId);
            if (currentUtility.CodeList.CodeExists("Outage Call", "CREW"))
            {
                if (SiteConfig.IsHost)
                {
                    if (EmailHelper.IsInitialOutageCall(OutageCallID, currentUtility.UtilityID))
                    {
                        // The schedule is looked up by the "LinemanDispatch" name. IsTimeToSend is
                        // checked against local server time, not the utility's time.
                        var crewSchedule = CallSchedulEditList.GetCallScheduleEdit(currentUtility.UtilityID, true, true, false, "Dispatched", true, "LinemanDispatch");
                        if (crewSchedule.IsTimeToSend(DateTime.Now))
                        {
                        

                            // Set only once a message has been queued. It gates the whole dispatch
                            // block that follows.
                            var Crew_Auto_Initial = false;

                            // The same CREW code expression supplies the recipients, the copied
                            // list and the message body.
                            var CrewExpression = currentUtility.CodeList.GetCodeExpression("Outage Call", "CREW");
                            var recipients = EmailHelper.GetRecipientCrew(CrewExpression);
                            var copied = EmailHelper.GetCopiedCrew(CrewExpression);
                            var body = EmailHelper.GetMessageCrew(CrewExpression, currentUtility.UtilityID);

                            // Nothing past this point runs unless there are recipients and a body.
                            if (recipients.Length > 0 && body.Length > 0)
                            {
                                // Saving the message record queues it. This method doesn't deliver
                                // any mail.
                                var em = EmailMessageEdit.NewEmailMessageEdit();
                                em.Sender = "mailbox@outage-notify.example";
                                em.Copied = copied;
                                em.Recipient = recipients;
                                em.Subject = "New Outage Call LANSARA";
                                em.Body = body;
                                em.Save();

                                Crew_Auto_Initial = true;
                            }

                            if (Crew_Auto_Initial)
                            {
                                // The outage call is loaded only here, after the email is queued,
                                // to get its account and consumer id.
                                var omsEdit = OutageEdit.GetOutageCallEdit(OutageCallID);

                                var ri = RestoralInfo.GetRestoralInfo(currentUtility.UtilityID, omsEdit.Account);

                                var noteList = NoteEditList.GetNoteEditList(currentUtility.UtilityID);
                                var n = NoteEdit.NewNoteEdit();
                                n.UtilityId = currentUtility.UtilityID;
                                // The note's EnteredByUtilityId comes from the site's default
                                // utility, not from the utility being dispatched.
                                n.EnteredByUtilityId = CurrentUtilityInfo.GetUtility(SiteConfig.DefaultUtilityId).EnteredByUtilityId;
                                n.Source = "O";
                                n.UserName = "Auto Inital";
                                n.Note = "At " + DateTime.Now + " Auto Inital Message was sent: " + body;
                                n.Type = "Auto";
                                n.ServiceArea = ri.ServiceArea;
                                n.Location = ri.Location;
                                n.LastChangeUserName = "Auto Inital";


                                // A new active group of type "I" is built for this one call. Its
                                // number comes from UtilityHelper.GetNewGroupNumber.
                                var repairGroup = RepairGroupEdit.NewRepairGroupEdit();
                                repairGroup.UtilityId = currentUtility.UtilityID;
                                repairGroup.Active = "1";
                                repairGroup.GroupNumber = UtilityHelper.GetNewGroupNumber(currentUtility.UtilityID);
                                // CreateDate is stored as text in the utility's local time, in
                                // 12-hour form with AM/PM.
                                repairGroup.CreateDate = UtilityConfigList.ConvertTimeToUtility(currentUtility.UtilityID, DateTime.Now).ToString("MM/dd/yyyy hh:mm:ss tt");
                                repairGroup.CreateUserName = "Auto Inital";
                                repairGroup.GroupType = "I";
                                repairGroup.LastChangeUserName = "Auto Inital";

                                var rplist = RepairGroupEditList.NewRepairGroupEditList();
                                rplist.Add(repairGroup);
                                rplist.Save();


                                // The dispatch record carries the note text and the note's
                                // NoteLogId, both read before the note list is saved.
                                var dispatch = new DispatchHelper.DispatchInfo(currentUtility.UtilityID, "Auto Inital",
                                    DateTime.Now, SiteConfig.SiteId, false) { DispatchNote = n.Note, DispatchNoteLogId = n.NoteLogId };
                                // Puts the single outage call into the saved repair group.
                                DispatchHelper.GroupOutages(new[] { OutageCallID }, repairGroup, dispatch);

                                // The note is tied to the repair group and saved only after
                                // grouping. Moving the save earlier would store it without an
                                // OutageID.
                                n.OutageID = repairGroup.RepairGroupId;
                                noteList.Add(n);
                                noteList.Save();

                                // Dispatches the new group under the "Auto Inital" user name.
                                DispatchHelper.InitialDispatch(new[] { repairGroup.RepairGroupId }, dispatch, "Auto Inital");
                                
                                // Records the consumer's location against the call and its new
                                // group.
                                var assigned = new AssignLocation(currentUtility.UtilityID, omsEdit.ConsumerId, OutageCallID, repairGroup.RepairGroupId);
                                assigned.SaveLocation(); 

                                // Marks the utility's dispatch instructions once. Text that
                                // already contains "Auto Inital" is written back unchanged.
                                var Dispatch_Instructions = currentUtility.DispatchInstructions;
                                if (!Dispatch_Instructions.Contains("Auto Inital"))
                                {
                                    // The text up to and including the first colon is kept and the
                                    // rest is replaced: "Crew: Link" becomes "Crew:Auto Inital",
                                    // and text with no colon becomes "Auto Inital".
                                    Dispatch_Instructions = Dispatch_Instructions.Contains(":")
                                        ? Dispatch_Instructions.Substring(0,
                                            Dispatch_Instructions.IndexOf(":",
                                                StringComparison.InvariantCultureIgnoreCase) + 1)
                                        : "";
                                    Dispatch_Instructions +="Auto Inital";
                                }
                                // Runs even when the text was already marked, so the "Auto-Initial
                                // made" update happens on each successful run.
                                UtilityHelper.UpdateDispatchInstructions(currentUtility.UtilityID, dispatch.UserName,
                                    Dispatch_Instructions, "Auto-Initial made");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Phones the crew for the first call and, if the call succeeds, writes a note, groups and
        /// dispatches the outage unless it is already grouped, and marks the utility. It returns
        /// the call's result, or false when any gate stops it.
        /// </summary>
        public static bool SendCrewNotificationCall(Guid OutageCallID, string utilityId)
        {
            bool rtn = false;
            var currentUtility = CurrentUtilityInfo.GetUtility(utilityId);
            if (currentUtility.CodeList.CodeExists("RESTORALINFO", "CREWCALL"))
            {
                if (SiteConfig.IsHost)
                {

                    // The outage call is loaded before the first-call check, so it is read even
                    // when no call goes out.
                    var omsEdit = OutageEdit.GetOutageCallEdit(OutageCallID);

                    // This path decides "first" with the IsTheFirstCall procedure for the whole
                    // utility, not with the outage-call check used by the email path.
                    if (IsTheFirstCall(utilityId))
                    {
                        var crewSchedule = CallSchedulEditList.GetCallScheduleEdit(utilityId, true, true, false, "Dispatched", true, "Lineman Autodial");
                        if (crewSchedule.IsTimeToSend(DateTime.Now))
                        {




                            // The call's success is the method's return value and gates every
                            // write below.
                            rtn = EmailHelper.CallCrew(utilityId);



                            if (rtn)
                            {
                                var ri = RestoralInfo.GetRestoralInfo(utilityId, omsEdit.Account);

                                var noteList = NoteEditList.GetNoteEditList(utilityId);
                                var n = NoteEdit.NewNoteEdit();
                                n.UtilityId = utilityId;
                                // The note's EnteredByUtilityId is fixed here rather than taken
                                // from the default utility as in the email path.
                                n.EnteredByUtilityId = "0001";
                                n.Source = "O";
                                n.UserName = "Auto Inital";
                                n.Note = "At " + DateTime.Now + " Auto Inital Call was sent ";
                                n.Type = "Auto";
                                n.ServiceArea = ri.ServiceArea;
                                n.Location = ri.Location;
                                n.LastChangeUserName = "Auto Inital";


                                var dispatch = new DispatchHelper.DispatchInfo(utilityId, "Auto Inital",
                                    DateTime.Now, SiteConfig.SiteId, false) { DispatchNote = n.Note };
                                // The note is saved before grouping and saved again once OutageID
                                // is set.
                                noteList.Add(n);
                                noteList.Save();

                                // An outage call that already belongs to a group gets only the
                                // note and the instruction update, with no new group, dispatch or
                                // location.
                                if (!IsOutageCallGrouped(utilityId, OutageCallID))
                                {
                                    var repairGroup = RepairGroupEdit.NewRepairGroupEdit();
                                    repairGroup.UtilityId = utilityId;
                                    repairGroup.Active = "1";
                                    repairGroup.GroupNumber = UtilityHelper.GetNewGroupNumber(utilityId);
                                    repairGroup.CreateDate = UtilityConfigList.ConvertTimeToUtility(utilityId, DateTime.Now).ToString("MM/dd/yyyy hh:mm:ss tt");
                                    repairGroup.CreateUserName = "Auto Inital";
                                    repairGroup.GroupType = "I";
                                    repairGroup.LastChangeUserName = "Auto Inital";

                                    var rplist = RepairGroupEditList.NewRepairGroupEditList();
                                    rplist.Add(repairGroup);
                                    rplist.Save();



                                    DispatchHelper.GroupOutages(new[] { OutageCallID }, repairGroup, dispatch);

                                    // Linking the note to the new group and saving the list again
                                    // updates the note that was already stored.
                                    n.OutageID = repairGroup.RepairGroupId;
                                    noteList.Save();
                                    DispatchHelper.InitialDispatch(new[] { repairGroup.RepairGroupId }, dispatch, "Auto Inital");
                                    var assigned = new AssignLocation(utilityId, omsEdit.ConsumerId, OutageCallID, repairGroup.RepairGroupId);
                                    assigned.SaveLocation(); 

                                }


                                var Dispatch_Instructions = currentUtility.DispatchInstructions;
                                if (!Dispatch_Instructions.Contains("Auto Inital"))
                                {
                                    Dispatch_Instructions = Dispatch_Instructions.Contains(":")
                                        ? Dispatch_Instructions.Substring(0,
                                            Dispatch_Instructions.IndexOf(":",
                                                StringComparison.InvariantCultureIgnoreCase) + 1)
                                        : "";
                                    Dispatch_Instructions += "Auto Inital";
                                }
                                // Unlike the email path, the marked text is written through
                                // UpdateInOfficeAutoInitialStatus.
                                UtilityHelper.UpdateInOfficeAutoInitialStatus(utilityId,
                                    Dispatch_Instructions);
                            }
                        }
                    }
                }
            }
            // False when a code, host, first-call or schedule gate fails, or when CallCrew returns
            // false.
            return rtn;
        }


        /// <summary>
        /// Phones the dispatcher for an initial outage call, then records and dispatches it. It
        /// mirrors SendCrewNotificationCall but uses the DISPATCHERAUTOCALL code, the outage-call
        /// initial check and the "Dispatcher Autodial" schedule.
        /// </summary>
        public static bool SendDispatcherNotificationCall(Guid OutageCallID, string utilityId)
        {
            bool rtn = false;
            var currentUtility = CurrentUtilityInfo.GetUtility(utilityId);
            if (currentUtility.CodeList.CodeExists("RESTORALINFO", "DISPATCHERAUTOCALL"))
            {
                if (SiteConfig.IsHost)
                {

                    var omsEdit = OutageEdit.GetOutageCallEdit(OutageCallID);

                    // Whether the call counts as initial is decided per outage call by
                    // IsInitialOutageCall, as in the email path.
                    if (EmailHelper.IsInitialOutageCall(OutageCallID, utilityId))
                    {
                        var dispatcherSchedule = CallSchedulEditList.GetCallScheduleEdit(utilityId, true, true, false, "Dispatched", true, "Dispatcher Autodial");
                        if (dispatcherSchedule.IsTimeToSend(DateTime.Now))
                        {




                            // The call is made for this outage call, and its result is what the
                            // method returns.
                            rtn = EmailHelper.CallDispatcher(OutageCallID, utilityId);



                            if (rtn)
                            {

                                var ri = RestoralInfo.GetRestoralInfo(utilityId, omsEdit.Account);

                                var noteList = NoteEditList.GetNoteEditList(utilityId);
                                var n = NoteEdit.NewNoteEdit();
                                n.UtilityId = utilityId;
                                n.EnteredByUtilityId = "0001";
                                n.Source = "O";
                                n.UserName = "Auto Inital";
                                n.Note = "At " + DateTime.Now + " Auto Inital Dispatcher Call was sent ";
                                n.Type = "Auto";
                                n.ServiceArea = ri.ServiceArea;
                                n.Location = ri.Location;
                                n.LastChangeUserName = "Auto Inital";


                                var dispatch = new DispatchHelper.DispatchInfo(utilityId, "Auto Inital",
                                    DateTime.Now, SiteConfig.SiteId, false) { DispatchNote = n.Note };
                                noteList.Add(n);
                                noteList.Save();

                                // As in the crew call, grouping is skipped for a call already in a
                                // group, but the note and the instruction update still happen.
                                if (!IsOutageCallGrouped(utilityId, OutageCallID))
                                {
                                    var repairGroup = RepairGroupEdit.NewRepairGroupEdit();
                                    repairGroup.UtilityId = utilityId;
                                    repairGroup.Active = "1";
                                    repairGroup.GroupNumber = UtilityHelper.GetNewGroupNumber(utilityId);
                                    repairGroup.CreateDate = UtilityConfigList.ConvertTimeToUtility(utilityId, DateTime.Now).ToString("MM/dd/yyyy hh:mm:ss tt");
                                    repairGroup.CreateUserName = "Auto Inital";
                                    repairGroup.GroupType = "I";
                                    repairGroup.LastChangeUserName = "Auto Inital";

                                    var rplist = RepairGroupEditList.NewRepairGroupEditList();
                                    rplist.Add(repairGroup);
                                    rplist.Save();



                                    DispatchHelper.GroupOutages(new[] { OutageCallID }, repairGroup, dispatch);

                                    n.OutageID = repairGroup.RepairGroupId;
                                    noteList.Save();
                                    DispatchHelper.InitialDispatch(new[] { repairGroup.RepairGroupId }, dispatch, "Auto Inital");

                                    var assigned = new AssignLocation(utilityId, omsEdit.ConsumerId, OutageCallID, repairGroup.RepairGroupId);
                                    assigned.SaveLocation(); 
                                }


                                // Same marking as the other paths: keep the text up to the first
                                // colon and append "Auto Inital" unless the marker is already
                                // there.
                                var Dispatch_Instructions = currentUtility.DispatchInstructions;
                                if (!Dispatch_Instructions.Contains("Auto Inital"))
                                {
                                    Dispatch_Instructions = Dispatch_Instructions.Contains(":")
                                        ? Dispatch_Instructions.Substring(0,
                                            Dispatch_Instructions.IndexOf(":",
                                                StringComparison.InvariantCultureIgnoreCase) + 1)
                                        : "";
                                    Dispatch_Instructions += "Auto Inital";
                                }
                                UtilityHelper.UpdateInOfficeAutoInitialStatus(utilityId,
                                    Dispatch_Instructions);
                            }
                        }
                    }
                }
            }
            return rtn;
        }







        /// <summary>
        /// Asks the IsTheFirstCall procedure about the utility as a whole. No outage call is passed
        /// in.
        /// </summary>
        public static bool IsTheFirstCall(string utilityId)
        {
            int count=0;
            using (var da = new DataAccess())
            {
                using (var cmd = new SqlCommand
                {
                    CommandType = CommandType.StoredProcedure,
                    CommandText = "IsTheFirstCall"
                })
                {
                    cmd.Parameters.AddWithValue("@UtilityId", utilityId);
                    count = da.runSqlCommandScalar<int>(cmd); 
                }
            }

            // Only a count of exactly 1 is true. A result of 0 or 2 both give false.
            return count == 1;
        }

        /// <summary>
        /// Reports whether the outage call already has a repair group, judging by the id the
        /// procedure returns.
        /// </summary>
        public static bool IsOutageCallGrouped(string utilityId, Guid outageCallId)
        {
            using (var da = new DataAccess())
            {
                using (var cmd = new SqlCommand
                {
                    CommandType = CommandType.StoredProcedure,
                    CommandText = "IsOutageCallGrouped"
                })
                {
                    cmd.Parameters.AddWithValue("@utilityid", utilityId);
                    cmd.Parameters.AddWithValue("@OutageCallId", outageCallId);

                    try
                    {
                        // A returned Guid.Empty means the call isn't grouped.
                        var repairGroupId = da.runSqlCommandScalar<Guid>(cmd);
                        return repairGroupId != Guid.Empty;
                    }
                    catch
                    {
                        // Any failure, including a result that can't be read as a Guid, is
                        // reported as "not grouped", so callers will then create a new group.
                        return false;
                    }
                }
            }

        }

        /// <summary>
        /// True when notifications should be skipped for this call type. The three Exclude codes
        /// turn on skipping for new, repeat and restored-ticket calls, and the non-outage types are
        /// always skipped. A null value throws unless ExcludeNewOutage is set.
        /// </summary>
        public static bool ExceptionDoNotSend(string utilityId, string outageCallTypeValue)
        {
            // The code list is loaded directly by utility id, not through CurrentUtilityInfo.
            var Utility_Code_List = UtilityCodeList.GetUtilityCodeList(utilityId);

            // Checks run in order and the first match returns true. Only this check treats a blank
            // value as a new outage.
            if (Utility_Code_List.CodeExists("RESTORALINFO", "ExcludeNewOutage"))
                if (string.IsNullOrWhiteSpace(outageCallTypeValue) || outageCallTypeValue.Equals("NEW") || outageCallTypeValue.Equals("New Outage"))
                    return true;

            // Equals here is ordinal and case-sensitive: "RPT" matches but "rpt" doesn't.
            if (Utility_Code_List.CodeExists("RESTORALINFO", "ExcludeRepeatCall"))
                if (outageCallTypeValue.Equals("RPT") || outageCallTypeValue.Equals("Repeat Call on UnRestored Outage"))
                    return true;

            if (Utility_Code_List.CodeExists("RESTORALINFO", "ExcludeOutageonRestored"))
                if (outageCallTypeValue.Equals("RSTD") || outageCallTypeValue.Equals("New Outage on Restored Ticket"))
                    return true;

            // These non-outage types are skipped whatever codes are set. With no Exclude codes,
            // "OTHR" still returns true and "NEW" returns false.
            if (outageCallTypeValue.Equals("OTHR") ||
                outageCallTypeValue.Equals("DISC") ||
                outageCallTypeValue.Equals("Disconnect/Reconnect") ||
                outageCallTypeValue.Equals("Other Non-Outage Call") ||
                outageCallTypeValue.Equals("Power Reported On"))
                return true;

            return false;
        }

        /// <summary>
        /// Queues a key-account email built from the caller's details when both key-account codes
        /// are present.
        /// </summary>
        public static void SendKeyAccountEmail(string cs, string utilityID, string name, string account, string comments, string phone)
        {
            // Setting the static connection string first makes the utility lookup, and every later
            // query in the process, use the cs passed in.
            Database.ConnectionString = cs;
            var currentUtility = CurrentUtilityInfo.GetUtility(utilityID);
            // KEYACCTOMS switches the feature on, and the KEY ACCOUNT code supplies the recipient
            // expression. Both must exist.
            if (currentUtility.CodeList.CodeExists("Outage Call", "KEYACCTOMS"))
            {
                if (currentUtility.CodeList.CodeExists("Outage Call", "KEY ACCOUNT"))
                {
                    var KeyExpression = currentUtility.CodeList.GetCodeExpression("Outage Call", "KEY ACCOUNT");
                    // Name and phone are coalesced explicitly. A null account or comment is joined
                    // as empty text by string concatenation.
                    var body = "Key Account: " + account + Environment.NewLine + " Name: " + (name ?? string.Empty) + Environment.NewLine + " Callback #: " + (phone ?? string.Empty) + Environment.NewLine + "  Comments: " + comments + Environment.NewLine;
                    var recipients = EmailHelper.GetRecipientCrew(KeyExpression);
                    var copied = EmailHelper.GetCopiedCrew(KeyExpression);

                    // The body always holds its fixed labels, so in practice only an empty
                    // recipient list stops the message.
                    if (recipients.Length > 0 && body.Length > 0)
                    {
                        var em = EmailMessageEdit.NewEmailMessageEdit();
                        em.Sender = "mailbox@outage-notify.example";
                        em.Copied = copied;
                        em.Recipient = recipients;
                        em.Subject = "OMS Outage Call for Key Account";
                        em.Body = body;
                        em.Save();
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as SendKeyAccountEmail, using the URGENTACCTOMS switch and the URGENT
        /// expression.
        /// </summary>
        public static void SendUrgentEmail(string cs, string utilityId, string name, string account, string comments, string phone)
        {
            // Overwrites the shared static connection string before any lookup, as the key-account
            // method does.
            Database.ConnectionString = cs;
            var currentUtility = CurrentUtilityInfo.GetUtility(utilityId);
            if (currentUtility.CodeList.CodeExists("Outage Call", "URGENTACCTOMS"))
            {
                if (currentUtility.CodeList.CodeExists("Outage Call", "URGENT"))
                {
                    var UrgentExpression = currentUtility.CodeList.GetCodeExpression("Outage Call", "URGENT");
                    // The body has the same layout as the key-account body, with only the first
                    // label changed.
                    var body = "Urgent Account: " + account + Environment.NewLine + " Name: " + (name ?? string.Empty) + Environment.NewLine + " Callback #: " + (phone ?? string.Empty) + Environment.NewLine + " Comments: " + comments + Environment.NewLine;
                    var recipients = EmailHelper.GetRecipientCrew(UrgentExpression);
                    var copied = EmailHelper.GetCopiedCrew(UrgentExpression);

                    if (recipients.Length > 0 && body.Length > 0)
                    {
                        var em = EmailMessageEdit.NewEmailMessageEdit();
                        em.Sender = "mailbox@outage-notify.example";
                        em.Copied = copied;
                        em.Recipient = recipients;
                        em.Subject = "LANSARA Outage Call for Urgent Account";
                        em.Body = body;
                        em.Save();
                    }
                }
            }
        }
    }
}
