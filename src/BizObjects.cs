/*
 * Reads and writes the utility, code, outage, note, repair-group and call-queue tables through the
 * static Database class, which opens a new SqlConnection for each call and turns name and value
 * pairs into command parameters. Reader types load their rows in a static factory and keep that
 * snapshot. NoteEdit and RepairGroupEdit make their Guid keys when constructed, insert on Save and
 * remember that they did. EmailHelper splits '|'-separated code expressions and queues autodialer
 * calls. DispatchHelper links outage calls to a group and marks groups dispatched. CallSchedulEdit
 * decides by HH:mm text in the utility's time zone. The only static state here is the connection
 * string override.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using SelvoLix;

namespace LANSARA.Library.BizObjects
{
    /// <summary>
    /// The connection the business objects use, and the queries they run on it.
    /// </summary>
    public static class Database
    {
        /// <summary>
        /// Null until ConnectionString is set. Every Query and Execute reads the property afresh,
        /// so a change applies from the next call on.
        /// </summary>
        private static string _connectionString;

        /// <summary>
        /// Until it is set, this is the default connection string of the settings.
        /// </summary>
        public static string ConnectionString
        {
            // Because of the ??, setting null goes back to the configured default rather than
            // leaving no connection string.
            get { return _connectionString ?? Configuration.GetDefaultConnectionString(); }
            set { _connectionString = value; }
        }

        /// <summary>
        /// Runs a query; parameters come as name and value pairs.
        /// </summary>
        internal static DataTable Query(string sql, params object[] parameters)
        {
            // DataTable.Load reads the whole result before the reader and connection are disposed,
            // so the returned table stays usable after they close.
            var dt = new DataTable();
            // Each call opens and disposes its own connection, so no connection or transaction
            // spans two calls.
            using (var cn = new SqlConnection(ConnectionString))
            using (var cmd = NewCommand(cn, sql, parameters))
            {
                cn.Open();
                using (var reader = cmd.ExecuteReader())
                    dt.Load(reader);
            }
            return dt;
        }

        /// <summary>
        /// Runs a statement and returns the rows it changed; parameters come as name and value pairs.
        /// </summary>
        internal static int Execute(string sql, params object[] parameters)
        {
            using (var cn = new SqlConnection(ConnectionString))
            using (var cmd = NewCommand(cn, sql, parameters))
            {
                cn.Open();
                // ExecuteNonQuery gives the count of rows affected; QueueCall treats a count above
                // zero as success.
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The parameters must alternate name and value. An odd count throws
        /// IndexOutOfRangeException at the last name, and a name that is not a string throws
        /// InvalidCastException.
        /// </summary>
        private static SqlCommand NewCommand(SqlConnection cn, string sql, object[] parameters)
        {
            var cmd = new SqlCommand(sql, cn);
            for (var i = 0; i < parameters.Length; i += 2)
            {
                // A null or an empty Guid is written as NULL.
                var value = parameters[i + 1];
                // AddWithValue infers the SQL type from the .NET value. Because Guid.Empty becomes
                // NULL, a where clause comparing with such a parameter matches no row.
                cmd.Parameters.AddWithValue((string)parameters[i],
                    value == null || (value is Guid && (Guid)value == Guid.Empty) ? DBNull.Value : value);
            }
            return cmd;
        }
    }

    /// <summary>
    /// The site's settings from appSettings.
    /// </summary>
    public static class SiteConfig
    {
        public static bool IsHost
        {
            // The comparison ignores case, so 'True' or 'TRUE' counts; any other value, null
            // included, gives false.
            get { return string.Equals(Configuration.GetAppSettingsKey("IsHost"), "true", StringComparison.OrdinalIgnoreCase); }
        }

        public static string DefaultUtilityId
        {
            get { return Configuration.GetAppSettingsKey("DefaultUtilityId"); }
        }

        public static string SiteId
        {
            get { return Configuration.GetAppSettingsKey("SiteId"); }
        }
    }

    /// <summary>
    /// A utility's CodeTable rows.
    /// </summary>
    public class UtilityCodeList
    {
        /// <summary>
        /// Loaded once by GetUtilityCodeList, so this instance never sees later CodeTable changes.
        /// QueueCall loads a new list on each call for that reason.
        /// </summary>
        private DataTable _codes;

        /// <summary>
        /// A null utilityId is sent as an empty string, so it matches only rows whose UtilityId is
        /// empty instead of failing.
        /// </summary>
        public static UtilityCodeList GetUtilityCodeList(string utilityId)
        {
            return new UtilityCodeList
            {
                _codes = Database.Query("select CodeType, Code, Expression from CodeTable where UtilityId = @UtilityId",
                    "@UtilityId", utilityId ?? string.Empty)
            };
        }

        public bool CodeExists(string codeType, string code)
        {
            return FindCode(codeType, code) != null;
        }

        /// <summary>
        /// The code's Expression, or an empty string when there is none.
        /// </summary>
        public string GetCodeExpression(string codeType, string code)
        {
            var row = FindCode(codeType, code);
            // A missing row and a NULL Expression both give an empty string, so callers cannot
            // tell them apart here; CodeExists separates the missing row.
            return row == null || row["Expression"] == DBNull.Value ? string.Empty : (string)row["Expression"];
        }

        /// <summary>
        /// When several rows match, the first in load order wins. For example, asking for
        /// 'restoralinfo', 'crewcall' finds a row stored as RESTORALINFO, CREWCALL.
        /// </summary>
        private DataRow FindCode(string codeType, string code)
        {
            // Codes are compared without regard to case, as the database does.
            return _codes.Rows.Cast<DataRow>().FirstOrDefault(r =>
                string.Equals((string)r["CodeType"], codeType, StringComparison.OrdinalIgnoreCase) &&
                string.Equals((string)r["Code"], code, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// The Utility row that the notifications work on, with its codes.
    /// </summary>
    public class CurrentUtilityInfo
    {
        /// <summary>
        /// Stays null when GetUtility finds no row; that is how an unknown utility shows.
        /// </summary>
        private string _utilityID;
        private string _enteredByUtilityId;
        /// <summary>
        /// Starts empty so that an unknown utility gives an empty string rather than null.
        /// </summary>
        private string _dispatchInstructions = string.Empty;
        private UtilityCodeList _codeList;

        public string UtilityID
        {
            get { return _utilityID; }
        }
        public string EnteredByUtilityId
        {
            get { return _enteredByUtilityId; }
        }
        public string DispatchInstructions
        {
            get { return _dispatchInstructions; }
        }
        public UtilityCodeList CodeList
        {
            get { return _codeList; }
        }

        /// <summary>
        /// An unknown utility gives empty fields and no codes.
        /// </summary>
        public static CurrentUtilityInfo GetUtility(string utilityId)
        {
            // The code list is loaded whether or not the Utility row exists.
            var info = new CurrentUtilityInfo { _codeList = UtilityCodeList.GetUtilityCodeList(utilityId) };
            // The coalesce in the SQL turns a NULL DispatchInstructions into '', which lets the
            // plain string cast below succeed. EnteredByUtilityId has no coalesce and is read with
            // as, so a NULL there becomes null.
            var dt = Database.Query("select UtilityId, EnteredByUtilityId, coalesce(DispatchInstructions, '') as DispatchInstructions" +
                                    " from Utility where UtilityId = @UtilityId", "@UtilityId", utilityId ?? string.Empty);
            if (dt.Rows.Count > 0)
            {
                info._utilityID = (string)dt.Rows[0]["UtilityId"];
                info._enteredByUtilityId = dt.Rows[0]["EnteredByUtilityId"] as string;
                info._dispatchInstructions = (string)dt.Rows[0]["DispatchInstructions"];
            }
            return info;
        }
    }

    /// <summary>
    /// Reads e-mail code expressions, finds the initial outage call and queues the autodialer's
    /// calls.
    /// </summary>
    public static class EmailHelper
    {
        /// <summary>
        /// True when the call is the utility's, is not restored, and no other unrestored call of the
        /// utility came earlier.
        /// </summary>
        public static bool IsInitialOutageCall(Guid outageCallId, string utilityId)
        {
            // The strict < on CallDate means two unrestored calls with the same CallDate both
            // count as initial. An empty outageCallId is sent as NULL, so the = test matches
            // nothing and the result is false.
            return Database.Query("select o.OutageCallId from OutageCall o where o.OutageCallId = @OutageCallId" +
                                  " and o.UtilityId = @UtilityId and o.Restored = 0 and not exists (select 1 from OutageCall p" +
                                  " where p.UtilityId = o.UtilityId and p.Restored = 0 and p.CallDate < o.CallDate)",
                "@OutageCallId", outageCallId, "@UtilityId", utilityId ?? string.Empty).Rows.Count > 0;
        }

        /// <summary>
        /// An e-mail code's Expression holds "recipients|copied|message"; this is the first part.
        /// </summary>
        public static string GetRecipientCrew(string expression)
        {
            // For 'a@x; b@x | c@x | Feeder down' this gives 'a@x; b@x'. The part is trimmed but
            // not split; SplitList does that.
            return GetExpressionPart(expression, 0);
        }

        /// <summary>
        /// Second part, trimmed. An expression with no '|' gives an empty string here.
        /// </summary>
        public static string GetCopiedCrew(string expression)
        {
            return GetExpressionPart(expression, 1);
        }

        /// <summary>
        /// The message part after the utility's formal name, or an empty string when there is no
        /// message.
        /// </summary>
        public static string GetMessageCrew(string expression, string utilityId)
        {
            // Only the third '|'-separated part is taken, so a '|' inside the message cuts it
            // there.
            var message = GetExpressionPart(expression, 2);
            // An empty message returns an empty string without making a Utility. Otherwise 'Feeder
            // down' becomes the formal name, then ': ', then 'Feeder down'.
            return message.Length > 0 ? new Utility(utilityId).FormalName + ": " + message : string.Empty;
        }

        public static bool CallCrew(string utilityId)
        {
            // Database writes Guid.Empty as NULL in OutageCallId, so a queued crew call belongs to
            // no outage call.
            return QueueCall(utilityId, Guid.Empty, "Crew", "CREWCALL");
        }

        public static bool CallDispatcher(Guid outageCallId, string utilityId)
        {
            // Reads the DISPATCHERAUTOCALL numbers and keeps the outage call's id in the queued
            // row.
            return QueueCall(utilityId, outageCallId, "Dispatcher", "DISPATCHERAUTOCALL");
        }

        /// <summary>
        /// The autodialer is outside this program: the call is queued for it with the phone numbers
        /// of the RESTORALINFO code. No numbers, no call.
        /// </summary>
        private static bool QueueCall(string utilityId, Guid outageCallId, string callType, string code)
        {
            // The numbers are joined again after SplitList, so ' 1001; ;1002 ' is queued as
            // '1001;1002'. A missing code, a NULL Expression or only separators all give an empty
            // string.
            var numbers = string.Join(";", SplitList(UtilityCodeList.GetUtilityCodeList(utilityId).GetCodeExpression("RESTORALINFO", code)));
            // Returning before the insert means no CallQueue row is written for a utility without
            // numbers.
            if (numbers.Length == 0)
                return false;

            // True only when the insert adds a row. SubmittedDate is this machine's local time,
            // not the utility's, and Status starts as 'Queued'.
            return Database.Execute("insert into CallQueue (CallQueueId, UtilityId, OutageCallId, CallType, PhoneNumbers, SubmittedDate, Status)" +
                                    " values (@CallQueueId, @UtilityId, @OutageCallId, @CallType, @PhoneNumbers, @SubmittedDate, 'Queued')",
                "@CallQueueId", Guid.NewGuid(), "@UtilityId", utilityId, "@OutageCallId", outageCallId,
                "@CallType", callType, "@PhoneNumbers", numbers, "@SubmittedDate", DateTime.Now) > 0;
        }

        /// <summary>
        /// The entries of a ';'-separated list of addresses or numbers, trimmed, without empty ones.
        /// </summary>
        internal static List<string> SplitList(string list)
        {
            // For example, 'a@x; ;b@x ;' gives a@x and b@x, and null gives an empty list.
            return (list ?? string.Empty).Split(';').Select(a => a.Trim()).Where(a => a.Length > 0).ToList();
        }

        private static string GetExpressionPart(string expression, int index)
        {
            var parts = (expression ?? string.Empty).Split('|');
            // Parts past the third are ignored, and a missing part gives an empty string.
            return parts.Length > index ? parts[index].Trim() : string.Empty;
        }
    }

    /// <summary>
    /// When a report or call may go out.
    /// </summary>
    public class CallSchedulEdit
    {
        private string _utilityId;
        private bool _active;
        private bool _onWeekdays;
        private bool _onWeekends;
        private bool _automatic;
        /// <summary>
        /// '00:00' for both start and end is the whole-day window that the argument constructor
        /// leaves in place.
        /// </summary>
        private string _startTime = "00:00";
        private string _endTime = "00:00";

        /// <summary>
        /// Used when no CallSchedule row exists. The times stay '00:00', so only the day and flag
        /// checks decide.
        /// </summary>
        internal CallSchedulEdit(string utilityId, bool active, bool onWeekdays, bool onWeekends, bool automatic)
        {
            _utilityId = utilityId;
            _active = active;
            _onWeekdays = onWeekdays;
            _onWeekends = onWeekends;
            _automatic = automatic;
        }

        /// <summary>
        /// IsTimeToSend compares StartTime and EndTime as text, so they must be zero-padded 24-hour
        /// HH:mm strings.
        /// </summary>
        internal CallSchedulEdit(string utilityId, DataRow row)
            : this(utilityId, (bool)row["Active"], (bool)row["OnWeekdays"], (bool)row["OnWeekends"], (bool)row["Automatic"])
        {
            _startTime = (string)row["StartTime"];
            _endTime = (string)row["EndTime"];
        }

        /// <summary>
        /// True when the schedule is active and automatic and the time, in the utility's time
        /// zone, falls on an allowed day between StartTime and EndTime. Equal times mean the whole
        /// day; a start after the end spans midnight.
        /// </summary>
        public bool IsTimeToSend(DateTime time)
        {
            // Both the weekend test and the HH:mm text come from the converted time, so a Friday
            // night in UTC can count as Saturday for the utility.
            var local = UtilityConfigList.ConvertTimeToUtility(_utilityId, time);
            var weekend = local.DayOfWeek == DayOfWeek.Saturday || local.DayOfWeek == DayOfWeek.Sunday;
            // An inactive or non-automatic schedule never sends. Saturday and Sunday follow
            // OnWeekends; the other five days follow OnWeekdays.
            if (!_active || !_automatic || (weekend ? !_onWeekends : !_onWeekdays))
                return false;

            // HH gives a zero-padded 24-hour value, so ordinal comparison orders times correctly:
            // '09:05' sorts before '10:00'.
            var now = local.ToString("HH:mm");
            if (_startTime == _endTime)
                return true;
            // When start is before end, start is inclusive and end exclusive: with 08:00 to 17:00,
            // 08:00 sends and 17:00 does not.
            if (string.CompareOrdinal(_startTime, _endTime) < 0)
                return string.CompareOrdinal(now, _startTime) >= 0 && string.CompareOrdinal(now, _endTime) < 0;
            // When start is after end, the window spans midnight: with 22:00 to 06:00, 23:30 and
            // 05:59 send, while 06:00 and 12:00 do not.
            return string.CompareOrdinal(now, _startTime) >= 0 || string.CompareOrdinal(now, _endTime) < 0;
        }
    }

    public static class CallSchedulEditList
    {
        /// <summary>
        /// The utility's schedule for the report and status; without one, a schedule of the
        /// arguments that spans the whole day.
        /// </summary>
        public static CallSchedulEdit GetCallScheduleEdit(string utilityId, bool active, bool onWeekdays, bool onWeekends,
            string status, bool automatic, string reportName)
        {
            // UtilityId, reportName and status must all match. status serves only to find the row.
            var dt = Database.Query("select top(1) Active, OnWeekdays, OnWeekends, Automatic, StartTime, EndTime from CallSchedule" +
                                    " where UtilityId = @UtilityId and ReportName = @ReportName and Status = @Status",
                "@UtilityId", utilityId ?? string.Empty, "@ReportName", reportName, "@Status", status);
            // A stored row supplies all four flags and both times, and the active, onWeekdays,
            // onWeekends and automatic arguments are then ignored.
            return dt.Rows.Count > 0
                ? new CallSchedulEdit(utilityId, dt.Rows[0])
                : new CallSchedulEdit(utilityId, active, onWeekdays, onWeekends, automatic);
        }
    }

    /// <summary>
    /// A new e-mail, queued through Email like all other mail.
    /// </summary>
    public class EmailMessageEdit
    {
        /// <summary>
        /// The fields start empty, so unset addresses give empty lists in Save rather than null.
        /// </summary>
        private string _sender = string.Empty;
        private string _copied = string.Empty;
        private string _recipient = string.Empty;
        private string _subject = string.Empty;
        private string _body = string.Empty;

        public string Sender
        {
            get { return _sender; }
            set { _sender = value; }
        }
        public string Copied
        {
            get { return _copied; }
            set { _copied = value; }
        }
        public string Recipient
        {
            get { return _recipient; }
            set { _recipient = value; }
        }
        public string Subject
        {
            get { return _subject; }
            set { _subject = value; }
        }
        public string Body
        {
            get { return _body; }
            set { _body = value; }
        }

        public static EmailMessageEdit NewEmailMessageEdit()
        {
            return new EmailMessageEdit();
        }

        /// <summary>
        /// Splits the ';'-separated recipients and copied addresses and queues the mail.
        /// </summary>
        public bool Save()
        {
            // A Recipient of 'a@x; b@x' becomes two list entries, and Copied is split the same
            // way.
            var email = new Email
            {
                RecipientList = EmailHelper.SplitList(_recipient),
                CopiedList = EmailHelper.SplitList(_copied),
                Sender = _sender,
                Subject = _subject,
                Body = _body
            };
            return email.SendEmail();
        }
    }

    /// <summary>
    /// The account and consumer of an outage call.
    /// </summary>
    public class OutageEdit
    {
        /// <summary>
        /// Stay null and Guid.Empty when GetOutageCallEdit finds no row.
        /// </summary>
        private string _account;
        private Guid _consumerId;

        public string Account
        {
            get { return _account; }
        }
        public Guid ConsumerId
        {
            get { return _consumerId; }
        }

        public static OutageEdit GetOutageCallEdit(Guid outageCallId)
        {
            var edit = new OutageEdit();
            var dt = Database.Query("select Account, ConsumerId from OutageCall where OutageCallId = @OutageCallId",
                "@OutageCallId", outageCallId);
            // An unknown id finds no row and leaves the defaults. So does Guid.Empty, which
            // Database sends as NULL.
            if (dt.Rows.Count > 0)
            {
                edit._account = (string)dt.Rows[0]["Account"];
                edit._consumerId = (Guid)dt.Rows[0]["ConsumerId"];
            }
            return edit;
        }
    }

    /// <summary>
    /// Where a consumer's service is restored: its service area and location.
    /// </summary>
    public class RestoralInfo
    {
        private string _serviceArea;
        private string _location;

        public string ServiceArea
        {
            get { return _serviceArea; }
        }
        public string Location
        {
            get { return _location; }
        }

        public static RestoralInfo GetRestoralInfo(string utilityId, string account)
        {
            var info = new RestoralInfo();
            // top(1) keeps a single row when an account matches more than one consumer.
            var dt = Database.Query("select top(1) ServiceArea, Location from Consumer where UtilityId = @UtilityId and Account = @Account",
                "@UtilityId", utilityId ?? string.Empty, "@Account", account ?? string.Empty);
            if (dt.Rows.Count > 0)
            {
                // as string turns a NULL column into null instead of throwing, so a found consumer
                // may still give null parts.
                info._serviceArea = dt.Rows[0]["ServiceArea"] as string;
                info._location = dt.Rows[0]["Location"] as string;
            }
            return info;
        }
    }

    /// <summary>
    /// A note in the utility's log.
    /// </summary>
    public class NoteEdit
    {
        /// <summary>
        /// Made at construction, so the id is known before Save and can be given to
        /// DispatchInfo.DispatchNoteLogId.
        /// </summary>
        private Guid _noteLogId = Guid.NewGuid();
        private string _utilityId;
        private string _enteredByUtilityId;
        private string _source;
        private string _userName;
        private string _note;
        private string _type;
        private string _serviceArea;
        private string _location;
        private string _lastChangeUserName;
        private Guid _outageID;
        /// <summary>
        /// Set only after the insert succeeds. If Execute throws, the next Save tries the insert
        /// again.
        /// </summary>
        private bool _saved;

        public Guid NoteLogId
        {
            get { return _noteLogId; }
        }
        public string UtilityId
        {
            get { return _utilityId; }
            set { _utilityId = value; }
        }
        public string EnteredByUtilityId
        {
            get { return _enteredByUtilityId; }
            set { _enteredByUtilityId = value; }
        }
        public string Source
        {
            get { return _source; }
            set { _source = value; }
        }
        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }
        public string Note
        {
            get { return _note; }
            set { _note = value; }
        }
        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }
        public string ServiceArea
        {
            get { return _serviceArea; }
            set { _serviceArea = value; }
        }
        public string Location
        {
            get { return _location; }
            set { _location = value; }
        }
        public string LastChangeUserName
        {
            get { return _lastChangeUserName; }
            set { _lastChangeUserName = value; }
        }
        public Guid OutageID
        {
            get { return _outageID; }
            set { _outageID = value; }
        }

        public static NoteEdit NewNoteEdit()
        {
            return new NoteEdit();
        }

        /// <summary>
        /// Inserts the note with the time entered; saved again, it updates the outage it belongs to.
        /// </summary>
        internal void Save()
        {
            // After the first save only OutageID is written. Changes to any other property are not
            // stored.
            if (_saved)
            {
                // Setting OutageID to Guid.Empty writes NULL, which unlinks the note from its
                // outage.
                Database.Execute("update Note set OutageID = @OutageID where NoteLogId = @NoteLogId",
                    "@OutageID", _outageID, "@NoteLogId", _noteLogId);
                return;
            }
            // EnteredDate is this machine's local time at the moment of saving. Null strings and
            // an empty OutageID are written as NULL.
            Database.Execute("insert into Note (NoteLogId, UtilityId, EnteredByUtilityId, Source, UserName, Note, [Type], ServiceArea," +
                             " Location, LastChangeUserName, OutageID, EnteredDate) values (@NoteLogId, @UtilityId, @EnteredByUtilityId," +
                             " @Source, @UserName, @Note, @Type, @ServiceArea, @Location, @LastChangeUserName, @OutageID, @EnteredDate)",
                "@NoteLogId", _noteLogId, "@UtilityId", _utilityId, "@EnteredByUtilityId", _enteredByUtilityId,
                "@Source", _source, "@UserName", _userName, "@Note", _note, "@Type", _type, "@ServiceArea", _serviceArea,
                "@Location", _location, "@LastChangeUserName", _lastChangeUserName, "@OutageID", _outageID,
                "@EnteredDate", DateTime.Now);
            _saved = true;
        }
    }

    /// <summary>
    /// The notes added for a utility, inserted by Save.
    /// </summary>
    public class NoteEditList : List<NoteEdit>
    {
        public static NoteEditList GetNoteEditList(string utilityId)
        {
            return new NoteEditList();
        }

        public void Save()
        {
            // Notes are saved in list order. If one throws, the rest are not saved; those already
            // inserted keep their saved state, so calling Save again updates them instead of
            // inserting them twice.
            ForEach(n => n.Save());
        }
    }

    /// <summary>
    /// A repair group that outage calls are grouped into and dispatched with.
    /// </summary>
    public class RepairGroupEdit
    {
        /// <summary>
        /// Made at construction, so GroupOutages can write this id into outage calls whether or not
        /// Save has run.
        /// </summary>
        private Guid _repairGroupId = Guid.NewGuid();
        private string _utilityId;
        private string _active;
        private int _groupNumber;
        private string _createDate;
        private string _createUserName;
        private string _groupType;
        private string _lastChangeUserName;
        private bool _saved;

        public Guid RepairGroupId
        {
            get { return _repairGroupId; }
        }
        public string UtilityId
        {
            get { return _utilityId; }
            set { _utilityId = value; }
        }
        public string Active
        {
            get { return _active; }
            set { _active = value; }
        }
        public int GroupNumber
        {
            get { return _groupNumber; }
            set { _groupNumber = value; }
        }
        public string CreateDate
        {
            get { return _createDate; }
            set { _createDate = value; }
        }
        public string CreateUserName
        {
            get { return _createUserName; }
            set { _createUserName = value; }
        }
        public string GroupType
        {
            get { return _groupType; }
            set { _groupType = value; }
        }
        public string LastChangeUserName
        {
            get { return _lastChangeUserName; }
            set { _lastChangeUserName = value; }
        }

        public static RepairGroupEdit NewRepairGroupEdit()
        {
            return new RepairGroupEdit();
        }

        internal void Save()
        {
            // A saved group is never written again, so later property changes stay in memory only.
            if (_saved)
                return;
            Database.Execute("insert into RepairGroup (RepairGroupId, UtilityId, Active, GroupNumber, CreateDate, CreateUserName, GroupType," +
                             " LastChangeUserName) values (@RepairGroupId, @UtilityId, @Active, @GroupNumber, @CreateDate, @CreateUserName," +
                             " @GroupType, @LastChangeUserName)",
                "@RepairGroupId", _repairGroupId, "@UtilityId", _utilityId, "@Active", _active, "@GroupNumber", _groupNumber,
                "@CreateDate", _createDate, "@CreateUserName", _createUserName, "@GroupType", _groupType,
                "@LastChangeUserName", _lastChangeUserName);
            _saved = true;
        }
    }

    public class RepairGroupEditList : List<RepairGroupEdit>
    {
        public static RepairGroupEditList NewRepairGroupEditList()
        {
            return new RepairGroupEditList();
        }

        public void Save()
        {
            // Groups are saved in list order. A failure stops the loop, and groups already
            // inserted are skipped on the next Save.
            ForEach(g => g.Save());
        }
    }

    /// <summary>
    /// Utility updates: group numbers and dispatch instructions.
    /// </summary>
    public static class UtilityHelper
    {
        /// <summary>
        /// The utility's highest group number plus one, or 1 when it has none.
        /// </summary>
        public static int GetNewGroupNumber(string utilityId)
        {
            // The aggregate returns one row even when the utility has no groups: numbers 1, 2 and
            // 5 give 6, and none gives 1. Reading does not reserve the number; it moves on only
            // once a RepairGroup row with it is inserted.
            var dt = Database.Query("select coalesce(max(GroupNumber), 0) + 1 from RepairGroup where UtilityId = @UtilityId",
                "@UtilityId", utilityId ?? string.Empty);
            // Convert.ToInt32 accepts whatever integer type the server returns for the expression.
            return Convert.ToInt32(dt.Rows[0][0]);
        }

        /// <summary>
        /// Returns nothing. An unknown utilityId updates no row, and no error is raised.
        /// </summary>
        public static void UpdateDispatchInstructions(string utilityId, string userName, string instructions, string comment)
        {
            Database.Execute("update Utility set DispatchInstructions = @DispatchInstructions, LastChangeUserName = @UserName," +
                             " LastChangeComment = @Comment where UtilityId = @UtilityId",
                "@DispatchInstructions", instructions, "@UserName", userName, "@Comment", comment, "@UtilityId", utilityId);
        }

        /// <summary>
        /// Sets the same column as UpdateDispatchInstructions but leaves LastChangeUserName and
        /// LastChangeComment as they are.
        /// </summary>
        public static void UpdateInOfficeAutoInitialStatus(string utilityId, string instructions)
        {
            Database.Execute("update Utility set DispatchInstructions = @DispatchInstructions where UtilityId = @UtilityId",
                "@DispatchInstructions", instructions, "@UtilityId", utilityId);
        }
    }

    public static class UtilityConfigList
    {
        /// <summary>
        /// The time in the utility's TimeZone.
        /// </summary>
        public static DateTime ConvertTimeToUtility(string utilityId, DateTime time)
        {
            // ConvertTime reads the Kind of time: Utc is converted from UTC, while Local and
            // Unspecified are converted from this machine's zone. An unknown TimeZone id throws
            // TimeZoneNotFoundException. For example, 12:00 UTC in January with 'Eastern Standard
            // Time' gives 07:00.
            return TimeZoneInfo.ConvertTime(time, TimeZoneInfo.FindSystemTimeZoneById(new Utility(utilityId).TimeZone));
        }
    }

    /// <summary>
    /// Groups outage calls into repair groups and dispatches the groups.
    /// </summary>
    public static class DispatchHelper
    {
        /// <summary>
        /// Who dispatches, when and from where, with the note that goes with it.
        /// </summary>
        public class DispatchInfo
        {
            private string _utilityId;
            private string _userName;
            private DateTime _dispatchDate;
            private string _siteId;
            private bool _manual;
            private string _dispatchNote;
            private Guid _dispatchNoteLogId;

            /// <summary>
            /// Date, site and manual flag are fixed here. DispatchNote and DispatchNoteLogId must
            /// be set before Dispatch to be stored; left unset, they are written as NULL.
            /// </summary>
            public DispatchInfo(string utilityId, string userName, DateTime dispatchDate, string siteId, bool manual)
            {
                _utilityId = utilityId;
                _userName = userName;
                _dispatchDate = dispatchDate;
                _siteId = siteId;
                _manual = manual;
            }

            public string UserName
            {
                get { return _userName; }
            }
            public string DispatchNote
            {
                get { return _dispatchNote; }
                set { _dispatchNote = value; }
            }
            public Guid DispatchNoteLogId
            {
                get { return _dispatchNoteLogId; }
                set { _dispatchNoteLogId = value; }
            }

            /// <summary>
            /// Marks one group dispatched.
            /// </summary>
            internal void Dispatch(Guid repairGroupId, string userName)
            {
                // The userName argument, not the constructor's, becomes DispatchUserName. Because
                // UtilityId must match as well, a group of another utility is left unchanged and
                // the update changes no row, without error.
                Database.Execute("update RepairGroup set Status = 'Dispatched', DispatchDate = @DispatchDate, DispatchUserName = @UserName," +
                                 " DispatchNote = @DispatchNote, DispatchNoteLogId = @DispatchNoteLogId, SiteId = @SiteId, Manual = @Manual" +
                                 " where RepairGroupId = @RepairGroupId and UtilityId = @UtilityId",
                    "@DispatchDate", _dispatchDate, "@UserName", userName, "@DispatchNote", _dispatchNote,
                    "@DispatchNoteLogId", _dispatchNoteLogId, "@SiteId", _siteId, "@Manual", _manual,
                    "@RepairGroupId", repairGroupId, "@UtilityId", _utilityId);
            }
        }

        /// <summary>
        /// Puts each outage call into the group.
        /// </summary>
        public static void GroupOutages(Guid[] outageCallIds, RepairGroupEdit group, DispatchInfo dispatch)
        {
            // Runs one update per call with no transaction, so if one fails the calls before it
            // stay grouped. An empty array changes nothing, and LastChangeUserName comes from
            // dispatch.
            foreach (var outageCallId in outageCallIds)
                Database.Execute("update OutageCall set RepairGroupId = @RepairGroupId, LastChangeUserName = @UserName where OutageCallId = @OutageCallId",
                    "@RepairGroupId", group.RepairGroupId, "@UserName", dispatch.UserName, "@OutageCallId", outageCallId);
        }

        public static void InitialDispatch(Guid[] groupIds, DispatchInfo dispatch, string userName)
        {
            // Every group gets the same date, note and note log id from dispatch, and userName is
            // passed to each.
            foreach (var groupId in groupIds)
                dispatch.Dispatch(groupId, userName);
        }
    }

    /// <summary>
    /// The location assigned to an outage call's repair group: the consumer's location.
    /// </summary>
    public class AssignLocation
    {
        private string _utilityId;
        private Guid _consumerId;
        private Guid _outageCallId;
        private Guid _repairGroupId;

        public AssignLocation(string utilityId, Guid consumerId, Guid outageCallId, Guid repairGroupId)
        {
            _utilityId = utilityId;
            _consumerId = consumerId;
            _outageCallId = outageCallId;
            _repairGroupId = repairGroupId;
        }

        public void SaveLocation()
        {
            // The Location is copied from Consumer at insert time, so later changes to the
            // consumer do not follow it, and a consumer that is not found gives NULL. Each call
            // inserts a new row with a new id, so saving twice leaves two rows.
            Database.Execute("insert into AssignedLocation (AssignedLocationId, UtilityId, ConsumerId, OutageCallId, RepairGroupId, Location)" +
                             " values (@AssignedLocationId, @UtilityId, @ConsumerId, @OutageCallId, @RepairGroupId," +
                             " (select Location from Consumer where ConsumerId = @ConsumerId))",
                "@AssignedLocationId", Guid.NewGuid(), "@UtilityId", _utilityId, "@ConsumerId", _consumerId,
                "@OutageCallId", _outageCallId, "@RepairGroupId", _repairGroupId);
        }
    }
}
