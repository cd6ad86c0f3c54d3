//==============================================================================
// TITLE: aaHttpServer.cs
//
// CONTENTS: 
// This file defines a C# class that implements the IServer and IGroup COM
// interface.
//==============================================================================
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Web.Script.Serialization;
using ElleLix.HistClient.Util;
using ElleLix.Diagnostics;
using ElleLix.AFCommonTypes;
using aaNCHRestClient.v2;
using static ElleLix.HistClient.Util.aaUtilities;
using System.Text.RegularExpressions;
using System.IO;
using System.Web;
using System.Security.Cryptography.X509Certificates;
using Microsoft.OData.Client;
using Aveva.Connect.Sdk.Authentication;
using Aveva.Connect.Sdk.Authentication.RefreshTokenStorage;
using Aveva.Connect.Sdk.Winforms.Edge;
using System.Security.Permissions;
using System.Windows.Forms;
using Historian.AIM.Manager.Registration;
using Historian.AIM.Manager.Helper;
using System.Security.AccessControl;

using System.Linq.Expressions;
using System.Linq;
using aaNCHRestClient;
using System.Drawing;
using System.Dynamic;
using aaNCHRestClient.v2.Default;
using Uri = System.Uri;
using Container = aaNCHRestClient.v2.Default.Container;

namespace ElleLix.HistClient.Database
{
    /// <summary>
    /// Serves tag browsing, tag details and process history from a historian over REST/OData
    /// instead of SQL, behind COM-visible server and group interfaces. LogOn picks the route from
    /// the base address: an on-premise address gets a fixed proxy path with Windows Negotiate
    /// credentials or an SSO token, and any other address gets an interactive OAuth sign-in plus a
    /// settings lookup that yields the proxy URL. GetRestProxy then builds a new OData container
    /// per call with matching credentials, and results are copied into DataTables with fixed
    /// columns. SetState pushes state to the parent list, a one-shot timer retries lost
    /// connections, and XML round-trips settings.
    /// </summary>
    [ProgId("ElleLix.HistClient.Database.aaHttpServer")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [Guid("fa58aef4-dfd8-4732-9b4c-9368bd85a896")]
    [ComVisible(true)]
    public class aaHttpServer : IServerInterface2, IComparable, IGroup,IDisposable
    {
        //Implementation of SSO functionality from AIM Team
        private SSOClientAuthentication ssoClientAuthenticationObj = null;
        /// <summary>
        /// Guards m_reconnectTimer so that EnableServerReconnection, DisableReconnection and the
        /// timer callback AttemptReconnection do not create, re-arm and dispose the timer at the
        /// same moment.
        /// </summary>
        private object m_reconnectLock = new object();
        /// <summary>
        /// Remembers the doDBCheck argument of the last private LogOn call, so that QuickLogon,
        /// which the reconnect timer runs, repeats the same choice.
        /// </summary>
        private bool m_dbCheck;
        /// <summary>
        /// Receives every state change through SetState and time zones through TimeZone; while it
        /// is null, as after Dispose, state changes are stored in m_state but reported to nobody.
        /// </summary>
        private aaServers m_serverList = null;// The parent aaServers collection.
        /// <summary>
        /// LogOffCommon closes and drops this connection only together with m_workerConnection, and
        /// only when both are non-null.
        /// </summary>
        private SqlConnection m_connection = null;// Connection with the Runtime or Supervisory database.
        private SqlConnection m_workerConnection = null; // connection for worker thread queries. for the time being we are keeping this
                                                         // but this can be removed when we are saving the HTTP server credentials in the savews method as well.
                                                         // we need two db connections other wise GIE might run into dataReader opened on another connection problem
                                                         // where as ZF would block data queries till the open Stored procedure is complete/
        private string m_name = null;// The name of the server.
        /// <summary>
        /// Starts as aaServerConstants.Runtime; the Database setter ignores null, empty or
        /// unchanged names, and GetIOServerComputers and GetStorageNodeComputers use it as the
        /// database prefix of their table names.
        /// </summary>
        private string m_databaseName = null;// The name of the database.
        private bool m_trustedConnection = false;// Whether to use a trusted connection.
        private string m_username = null;// The username (if not a trusted connection).
        private string m_StartPathWhenRestricted = string.Empty;// When in Restricted Mode GetGroups must return a Null if only the Root group is present
        /// <summary>
        /// Assigned through SetRestrictedGrpNode, which ignores null, so once a group is stored it
        /// can be replaced but not cleared.
        /// </summary>
        private IGroup m_RestGroupNode = null; 
        private bool m_bRestrictedMode = false; 
        private bool m_bGroupFound = false; 
        private SecureString m_password = null;// The password (if not a trusted connection).
        private string m_domain = null;// NT Domain (if network is supported and trusted)
        /// <summary>
        /// Static, so one value is shared by all instances; each constructor call recomputes it
        /// from the license mode, and LogOn takes the SSO token path only when both this flag and
        /// AIMSSOEnabled are true.
        /// </summary>
        private static bool isSSOEnabled = false;
        /// <summary>
        /// Written by GetToken when the sign-in task finishes; LogOn copies it into LoggedOnToken,
        /// which GetRestProxy sends as the bearer token.
        /// </summary>
        public string logontoken = string.Empty;
        private string m_virtualDirectoryName = null;// Virtual Directory Name which must contain the www server extensions.
        /// <summary>
        /// A complete header line in name: value form; CreateWebRequest adds it to the settings
        /// requests, while GetRestProxy sets the same header by name on OData calls.
        /// </summary>
        private string m_clientNameHttpHeader = null; // The custom HTTP Header clients to send the client name with all requests.
        private string m_baseAddress = null;// The URL Http Address of the www server to use.
        private bool m_retainPassword = true;// Whether to store the password when saving to disk.
        private bool m_isManagedConnection = false;// Whether historian is managed.
        /// <summary>
        /// Used by the public logon methods as the timeout shown in the logging-on message;
        /// QuickLogon passes 1 instead. The plain constructor sets 5, the XML constructor defaults
        /// to 15.
        /// </summary>
        private int m_connectionTimeout = 0;  // The timeout (in seconds) to use when connecting the www server (there is no query timeout)
        private int m_queryTimeout = 0;// The timeout (seconds) for database queries.
        /// <summary>
        /// Written directly or through SetState; LoggedOn compares it with LoggedOn, so
        /// LogonObeyingAutoConnect and QuickLogon return early once it holds that value.
        /// </summary>
        private aaServerState m_state = aaServerState.NotLoggedOn;
        /// <summary>
        /// Exposed through the ConnectionLock property, so outside callers can serialize their work
        /// with CreateDataView, ExecuteNonQuery and the ExecuteSingle... helpers.
        /// </summary>
        private object m_connectionLock = null;// The lock for the SqlConnection object.
        /// <summary>
        /// Taken by LogOffCommon while it clears the user key, the cached time zone and the SQL
        /// connections.
        /// </summary>
        private object m_LogOnLogOffLock = null;// The lock for logon and logoff

        private int m_userKey = 0;// The UserKey of the current process (0 if not logged on).
        private aaTimeZone m_timeZone = null;// The time zone
        /// <summary>
        /// Lets TimeZone look the zone up once; it is set even when the lookup throws, and
        /// LogOffCommon resets it so the next access looks again.
        /// </summary>
        private bool m_timeZoneObtained = false;// Whether the time zone has been obtained yet
        private bool m_utcOffsetObtained = false;// Whether the utc offset has been obtained yet
        private string m_systemVersion = string.Empty;// The System Version (e.g. 9,0,0,0)
        private string m_schemaVersion = string.Empty;// The Schema Version (e.g. 2)
        private bool m_updateSchemaVersion = false;// Whether the Schema Version needs to be updated.
        private bool m_bQuotedIdentifier = true; 
        /// <summary>
        /// Updated with m_latestServerTime by GetServerTimeFromServer, which records the local UTC
        /// clock together with Environment.TickCount at that moment.
        /// </summary>
        private int m_tickCountOfLastServerTime = 0;
        private DateTime m_latestServerTime = DateTime.Now;
        /// <summary>
        /// One-shot timer (period 0) created by EnableServerReconnection, re-armed by
        /// AttemptReconnection after a failed attempt and disposed by DisableReconnection; null
        /// means no reconnection is pending.
        /// </summary>
        private System.Threading.Timer m_reconnectTimer = null;
        /// <summary>
        /// Seconds between reconnect attempts: 120 normally, 10 after a failed LogOn switches to
        /// the partner, and back to 120 after a successful logon. The XML constructor reads it
        /// through ReadReconnectIntervalFromWinIni.
        /// </summary>
        private int m_reconnectInterval = 120;
        private static ElleLix.HistClient.Util.aaLocalizer s_localizer = ElleLix.HistClient.Util.aaLocalizer.GetLocalizer("ElleLix.HistClient.Database.Localization");

        private aaServerType m_ServerType = aaServerType.ServerTypeHTTPS;   // Server type, explicitly set when UI wants to
        private System.Version m_ServerVersion;            // holds the server version retrieved from DB
        private int m_iMajorVersion;
        private int m_iMinorVersion;                

        private int m_iServerIsCaseSensitive = -1;      // Flag to indicate if the server itself is case sensitive -1:uninitialized, (0-FALSE, 1-TRUE)
        /// <summary>
        /// Gates LogonObeyingAutoConnect, which logs on automatically only after credentials were
        /// marked set by the XML constructor, a true TrustedConnection or a non-empty LoginID.
        /// </summary>
        private bool m_bCredentialsSet = false;         // Flag to indicate if credentials are set
        private string m_UNCPath;

        //Dual mode
        private bool m_bIsDualEnabled = false;
        /// <summary>
        /// Filled from m_PartnerForPrimayServer when LogOn fails; AttemptReconnection compares it
        /// with Name to decide which side lost its connection.
        /// </summary>
        private string m_PartnerForConnectedServer = string.Empty;
        /// <summary>
        /// Partner name read from the XML partner child and written back by CreateXml; an empty
        /// value leaves the failover branch of LogOn's catch block unused.
        /// </summary>
        private string m_PartnerForPrimayServer = string.Empty;
        private int m_iHistorianServerVersion = 0;
        private string m_primaryServerMachineName = string.Empty;
        /// <summary>
        /// Counts partner retries: LogOn retries through QuickLogon while the count is below 3. The
        /// public logon methods reset it, QuickLogon does not, which is what lets the count grow
        /// across the nested retries.
        /// </summary>
        private int m_iNumberOfRetries = 0;
        /// <summary>
        /// SQL fragment used by GetSnapshotTags; REPLACE turns each underscore in the tag name into
        /// [_], the T-SQL LIKE form of a literal underscore, before the name reaches the function,
        /// and ISNULL falls back to the plain tag name when the function yields nothing.
        /// </summary>
        internal static readonly string HierachicalNameQuery = @"ISNULL((Select HierarchicalName from dbo.faaGetHierarchicalAttributeNames(REPLACE(Tag.TagName,'_','[_]'))),Tag.TagName) as HierarchicalName";
        /// <summary>
        /// Set to m_name by a successful logon; CheckForClosed, CheckForWorkerConnection and
        /// EnableServerReconnection name this server in their log lines instead of Name while dual
        /// mode is on.
        /// </summary>
        private string m_connectedServer = string.Empty;
        /// <summary>
        /// Set true by LogOn's failover branch and toggled by AttemptReconnection according to
        /// which of the two servers lost its connection.
        /// </summary>
        private bool m_bIsSwitched = false;
        /// <summary>
        /// Saved as PERSIST_PRIMARY only when a partner exists; the XML constructor sets it true
        /// only for the exact text TRUE.
        /// </summary>
        private bool m_bIsPrimaryPersist = true;
        /// <summary>
        /// Set true by LogOn when the base address matches the on-premise pattern without .com;
        /// LogOn itself does not set it back to false. It selects Negotiate or bearer
        /// authentication in GetRestProxy, the group lookups and the edition text.
        /// </summary>
        public bool isOnPrem =false;
        /// <summary>
        /// Rebuilt by BuildConnection on every GetToken call together with _options, so each cloud
        /// logon starts a new sign-in connection from the current base address.
        /// </summary>
        private UserConnection _connection;
        private LoginDialogOptions _options;
        /// <summary>
        /// When true, IsDesignMode reports design mode whatever the process name is, which stops a
        /// cloud logon with the DesignModeSet message.
        /// </summary>
        public bool DesignMode = false;

        /// <summary>
        /// These app settings are read once per instance; each is null when its key is missing, and
        /// getAuth0Options then falls back to its built-in value through the ?? operator.
        /// </summary>
        private readonly string additionalDevLogoutUriConfig = System.Configuration.ConfigurationManager.AppSettings["additionalDevLogoutUriConfig"];
        private readonly  string additionalProdLogoutUriConfig = System.Configuration.ConfigurationManager.AppSettings["additionalProdLogoutUriConfig"];
        private readonly string additionalQaLogoutUriConfig = System.Configuration.ConfigurationManager.AppSettings["additionalQaLogoutUriConfig"];
        private readonly string additionalTestLogoutUriConfig = System.Configuration.ConfigurationManager.AppSettings["additionalTestLogoutUriConfig"];
        private readonly  string authorityDevConfig = System.Configuration.ConfigurationManager.AppSettings["authorityDevConfig"];
        private readonly string authorityProdConfig = System.Configuration.ConfigurationManager.AppSettings["authorityProdConfig"];
        private readonly string authorityQaConfig = System.Configuration.ConfigurationManager.AppSettings["authorityQaConfig"];
        private readonly string authorityTestConfig = System.Configuration.ConfigurationManager.AppSettings["authorityTestConfig"];
        /// <summary>
        /// Maps an engineering-unit dimension name to its display colour; UpdateDimensionColor
        /// clears and refills it at each successful logon and GetDimensionColor reads it.
        /// </summary>
        private Dictionary<string, Color> dimColorList = new Dictionary<string, Color>();
        private readonly string redirectDevUriConfig = System.Configuration.ConfigurationManager.AppSettings["redirectDevUriConfig"];
        private readonly string redirectProdUriConfig = System.Configuration.ConfigurationManager.AppSettings["redirectProdUriConfig"];
        private readonly string redirectQaUriConfig = System.Configuration.ConfigurationManager.AppSettings["redirectQaUriConfig"];
        private readonly string redirectTestUriConfig = System.Configuration.ConfigurationManager.AppSettings["redirectTestUriConfig"];

        /// <summary>
        /// Asserted by GetDataWithNoLock and ExecuteNonQueryNoLock before their work and reverted
        /// in their finally blocks, so the assertion lasts only for that call.
        /// </summary>
        private static System.Security.CodeAccessPermission permSetUnrestriced = new SqlClientPermission(System.Security.Permissions.PermissionState.Unrestricted);

        public static readonly string EXPECTEDSCHEMAVERSION = "6";
        public static readonly string SCHEMAVERSIONVARIABLENAME = "aaHistClientSchemaVersion";

        /// <summary>
        /// These stored procedure names are spliced into the command text built by AddAnnotation,
        /// UpdateAnnotation and RemoveAnnotation.
        /// </summary>
        public static readonly string s_annotationInsertSP = "aaAnnotationInsert";
        public static readonly string s_annotationUpdateSP = "aaAnnotationUpdate";
        public static readonly string s_annotationDeleteSP = "aaAnnotationDelete";

        /// <summary>
        /// The constructor for aaHttpServer.
        /// </summary>
        public aaHttpServer(string name)
        {
            // A null or empty name leaves m_name null; otherwise surrounding whitespace is
            // trimmed, so ToString, Name and CompareTo all see the trimmed text.
            if (!String.IsNullOrEmpty(name))
            {
                m_name = name.Trim();
            }

            m_connectionLock = new object();
            m_LogOnLogOffLock = new object();
            m_state = aaServerState.NotLoggedOn;
            // AutoConnect starts true but m_bCredentialsSet starts false, so
            // LogonObeyingAutoConnect does nothing until credentials are supplied.
            this.AutoConnect = true;            
            m_databaseName = aaServerConstants.Runtime;
            m_bQuotedIdentifier = true;
            m_tickCountOfLastServerTime = Environment.TickCount;
            m_latestServerTime = DateTime.Now;
            m_connectionTimeout = 5;
            m_queryTimeout = 120;
            m_trustedConnection = aaServerConstants.DEFAULTUSETRUSTEDCONNECTION;
            m_retainPassword = true;                        
            m_username = aaServerConstants.DEFAULTUSERNAME;
            // The default password is wrapped in a SecureString because m_password and the
            // Password property hold only SecureString values.
            m_password = StringToSecureConvt(aaServerConstants.DEFAULTPASSWORD);
            this.m_StartPathWhenRestricted = string.Empty; 
            this.m_bRestrictedMode = false; 
            m_reconnectInterval = 120; //HttpSvrReconnectIntervalinSecs;

            // UseHttp has an empty setter and a getter that returns true, so this assignment
            // leaves nothing changed.
            this.UseHttp = true; 
            m_baseAddress = aaServerConstants.DEFAULTBASEURLADDRESS;            
            m_virtualDirectoryName = aaServerConstants.DEFAULTVIRTUALDIRECTORYNAME;
            m_domain = string.Empty;
            m_clientNameHttpHeader = "x-WWO-ClientName: Historian Client\r\n";
            

            m_iMajorVersion = 0;
            m_iMinorVersion = 0;
            m_iServerIsCaseSensitive = -1;
            m_bCredentialsSet = false;
            m_UNCPath = string.Empty;

            m_systemVersion = string.Empty;
            m_schemaVersion = string.Empty;
            m_updateSchemaVersion = false;            
            m_ServerType = aaServerType.ServerTypeHTTPS;
            this.m_ServerVersion = null;

            m_PartnerForConnectedServer = string.Empty;
            m_bIsDualEnabled = false;
            m_iHistorianServerVersion = 0;
            m_primaryServerMachineName = string.Empty;
            m_PartnerForPrimayServer = string.Empty;
            m_iNumberOfRetries = 0;
            m_bIsPrimaryPersist = true;
            m_bIsSwitched = false;
            m_serverList = null;
            this.AIMSSOEnabled = false;
            // Computed per constructed instance but stored in a static field, so the latest
            // construction decides the value seen by every instance.
            isSSOEnabled = SSOConfigurationHelper.GetLicenseMode() == LicenseModeEnum.NameKey;
            m_isManagedConnection = false;
            
        }

        /// <summary>
        /// This constructor for aaHttpServer makes it construct itself from an xml tools object.
        /// </summary>
        internal aaHttpServer(string name, aaXmlTools xml)
            :this(name)
        {
            //If server type is not present then default to the HTTPS server type.
            int serverType = xml.IntAttribute("SERVER_TYPE", (int)aaServerType.ServerTypeHTTPS);
            // Maps stored numbers 0 to 3 onto server types, the same numbers CreateXml writes; any
            // other number keeps the HTTPS type set by the chained constructor.
            switch(serverType)
            {
                case 0:
                    this.ServerType = aaServerType.ServerTypeInprocInstance;
                    break;
                case 1:
                    this.ServerType = aaServerType.ServerTypeHTTPS;
                    break;
                case 2:
                    this.ServerType = aaServerType.ServerTypeLTS;
                    break;
                case 3:
                    this.ServerType = aaServerType.ServerTypeSOFE;
                    break;
            }
            
            // A SOFE entry stores only its UNC path; returning here skips all credential and
            // address attributes, and clearing AutoConnect and m_bCredentialsSet keeps
            // LogonObeyingAutoConnect from attempting a logon.
            if(this.ServerType == aaServerType.ServerTypeSOFE)
            {
                m_UNCPath = xml.StringAttribute("UNC_PATH");
                this.AutoConnect = m_bCredentialsSet = false;
                return;
            }
           
            m_trustedConnection = xml.BoolAttribute("TRUSTED_CONNECTION", false);
            this.AIMSSOEnabled = xml.BoolAttribute("AIM_SSO", false);
            m_isManagedConnection = xml.BoolAttribute("MANAGED_CONNECTION", false);

            m_username = xml.StringAttribute("LOGIN_ID", "sa");
            // Every non-SOFE entry counts as having credentials, even when LOGIN_ID is missing and
            // the name falls back to sa.
            m_bCredentialsSet = true;
            m_retainPassword = xml.BoolAttribute("RETAIN_PASSWORD", false);            
            // Read with the same trailing true flag that CreateXml uses when writing PASSWORD, so
            // the pair round-trips; a missing attribute, as when RetainPassword was false, gives
            // the null default.
            m_password = xml.PasswordAttribute("PASSWORD", null, true);
            // Missing timeouts default to 15 seconds here, not to the 5 and 120 of the plain
            // constructor.
            m_connectionTimeout = xml.IntAttribute("CONNECTION_TIMEOUT", 15);
            m_queryTimeout = xml.IntAttribute("QUERY_TIMEOUT", 15);

            m_domain = xml.StringAttribute("DOMAIN", string.Empty);
            this.UseHttp = xml.BoolAttribute("USE_HTTP", false);
            m_virtualDirectoryName = xml.StringAttribute("VIRTUAL_DIRECTORY_NAME",
                    aaServerConstants.DEFAULTVIRTUALDIRECTORYNAME);
            m_baseAddress = xml.StringAttribute("BASEURLADDRESS",
                    aaServerConstants.DEFAULTBASEURLADDRESS);


            // The interval comes from the user's profile, not the XML: a value from 1 to 9999
            // seconds, otherwise 120.
            m_reconnectInterval = ReadReconnectIntervalFromWinIni();           

            // Records the configured name as the primary machine; each public logon method clears
            // it again before logging on.
            m_primaryServerMachineName = name;

            //Read partner if one is present..
            aaXmlTools partnerData = xml.SelectChildTool("partner");
            // Only the NAME attribute of the partner child is used; without a partner child
            // failover stays off.
            if (partnerData != null)
            {
                m_PartnerForPrimayServer = partnerData.StringAttribute("NAME");
            }
            else
            {
                m_PartnerForPrimayServer = string.Empty;
            }

            Logger.LogTrace("Partner name retrieved from XML file is : " + m_PartnerForPrimayServer);

            string isPersistPrimary = xml.StringAttribute("PERSIST_PRIMARY", string.Empty);

            Logger.LogTrace("isPersistPrimary retrieved from XML file is : " + isPersistPrimary);
            // string.Equals here is ordinal and case-sensitive, so true, True or a missing
            // attribute all give false, although the field itself starts as true.
            if (string.Equals("TRUE", isPersistPrimary))
            {
                m_bIsPrimaryPersist = true;
            }
            else
            {
                m_bIsPrimaryPersist = false;
            }

        }

        /// <summary>
        /// Compare method - delegates to the name comparison.
        /// </summary>
        /// <param name="obj">The object to compare to.</param>
        /// <returns>&lt; 0 if this name is &lt; obj; 0 if this name = obj; &gt; 0 if this name &gt; obj.</returns>
        public int CompareTo(object obj)
        {
            // Orders servers by name with the culture-aware string comparison; for any object that
            // is not an aaHttpServer it returns -1, so this server sorts before it.
            if (obj is aaHttpServer)
            {
                return this.m_name.CompareTo(((aaHttpServer)obj).m_name);
            }

            return -1;
        }

        /// <summary>
        /// Dispose the instance (essentially log off).
        /// </summary>
        void IDisposable.Dispose()
        {
            // Release the interfaces.
            m_serverList = null;
            // m_serverList is cleared first, so the LogOff below changes state without notifying
            // the parent list; any exception from LogOff is only logged.
            try
            {
                this.LogOff();
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Dispose: " + ex.Message);
            }
        }


        /// <summary>
        /// Together with the static license check, enables the SSO token path of LogOn on premise,
        /// and stops GetRestProxy from using Negotiate credentials; saved and read as AIM_SSO.
        /// </summary>
        public bool AIMSSOEnabled { get; set; }

        public bool IsManagedConnection
        {
            get
            {
                return m_isManagedConnection;
            }
            set
            {
                m_isManagedConnection = value;
            }
        }

        /// <summary>
        /// When true, every logon method returns false at once, and the public ones report that
        /// REST is not supported.
        /// </summary>
        public bool RESTNotSupportedForAddin { get; set; }

        /// <summary>
        /// Continuation link of the last successful GetTags call, or null when its response had no
        /// further pages; passing it back as GetTags' token fetches the next page.
        /// </summary>
        public String NextODataToken { get; private set; }

        public override string ToString()
        {
            return m_name;
        }
        #region "IGroup Member Implementation"

        /// <summary>
        /// Returns Root node - aaNameSpace.
        /// </summary>
        public string Name { get { return m_name; } }
        #endregion

        /// <summary>
        /// Tests whether a listed name contains the lower-cased process name, not the reverse: a
        /// process named aaIDE becomes aaide, which the first entry contains, so it counts as
        /// design mode. The DesignMode field forces true.
        /// </summary>
        private bool IsDesignMode()
        {
            //List of processes in Design Mode currently        
            String[] designModeProcesses = { "aaide", "wm" };
            string currentProcess = Process.GetCurrentProcess().ProcessName.ToLower();
            Logger.LogTrace("HttpServer:IsDesignMode - Current Process: " + currentProcess);
            if (designModeProcesses.Any(s => s.Contains(currentProcess) ) || DesignMode)
            {
                //Application Testers GIE Builder, Data Explorer in Designmode
                return true;
            }
            return false;
        }

        /// <summary>
        /// Cloud servers get every tag group from one TagGroups query as a flat array; on-premise
        /// servers get only the groups whose ParentID is 0, through AppendGroups with a null id.
        /// </summary>
        public IGroup[] GetGroups()
        {   
            IGroup[] groups = null;
            List<IGroup> nonRestGroups = new List<IGroup>();
           
            try
            {
                if (!isOnPrem)
                {
                    groups = GetRestProxy().TagGroups.Select(g => new aaHttpGroup(this, g.GroupName, g.GroupID, g.ParentID)).ToArray();
                }
                else
                {
                    AppendGroups(nonRestGroups, null);

                    groups = nonRestGroups?.ToArray();
                }
            }
            catch (DataServiceQueryException ex)
            {
                Logger.LogWarning(
                    string.Format($"HttpServer:GetGroups, REST API '{ex.Response.Query.RequestUri}' is failed. {ex.Message}," +
                    $"Tags not available for this node"));
                // GetNameSpaceGroups catches its own query errors, so only the cloud query lands
                // here, and the still-empty list comes back as an empty array rather than null.
                return nonRestGroups.ToArray();
            }
            
            return groups;
        }
       
        public IServerInterface GetServer()
        {
            return this;
        }

        public IGroup GetRestrictedGrpNode()
        {
            return m_RestGroupNode;
        }

        public void SetRestrictedGrpNode(IGroup group)
        {
            if (group != null)
            {
                this.m_RestGroupNode = group;
            }
        }

        /// <summary>
        /// Pasting groups isn't allowed - gets, always returns false;
        /// </summary>
        public bool PasteAllowed { get { return false; } }

        /// <summary>
        /// Renaming isn't supported - gets, always returns false;
        /// </summary>
        public bool RenamingAllowed { get { return false; } }

        /// <summary>
        /// Deleting isn't supported - gets, always returns false;
        /// </summary>
        public bool DeletionAllowed { get { return false; } }

        /// <summary>
        /// Adding tags isn't allowed - gets, always returns false;
        /// </summary>
        public bool TagAdditionAllowed { get { return false; } }

        /// <summary>
        /// Adding groups isn't allowed - gets, always returns false;
        /// </summary>
        public bool GroupAdditionAllowed { get { return false; } }
        public string SQLString { get { return string.Empty; } }

        /// <summary>
        /// Each Schema version identifies the version of tables, views and stored procedures within a server.  When
        /// different versions of Historian (Historian 7.1, Historian 8.0, ...) are released together with Historian client,
        /// the schema version gets updated to EXPECTEDSCHEMAVERSION which is identified in aaHttpServer.cs
        /// </summary>
        public string EXPECTEDAFRWSSITEVERSION { get { return "1"; } }
        public string Database
        {
            get
            {
                return m_databaseName;
            }
            set
            {
                if ((!String.IsNullOrEmpty(value)) &&
                    (!value.Equals(m_databaseName)))
                {
                    m_databaseName = value;
                }
            }
        }

        public bool TrustedConnection
        {
            get
            {
                return m_trustedConnection;
            }
            set
            {
                // Setting true marks credentials as present; setting false changes the flag but
                // does not clear that mark.
                if (!m_bCredentialsSet & value)
                {
                    m_bCredentialsSet = true;
                }
                m_trustedConnection = value;
            }
        }

        /// <summary>
        /// The getter reports N/A; the stored user name is only written out by CreateXml as
        /// LOGIN_ID.
        /// </summary>
        public string LoginID
        {
            get
            {
                return "N/A";
            }
            set
            {
                if (value != null)
                {
                    m_username = value;
                    // A non-empty name marks credentials as present; an empty string is stored
                    // without changing the mark, and null is ignored.
                    if (!m_bCredentialsSet)
                    {
                        if (m_username.Length > 0)
                        {
                            m_bCredentialsSet = true;
                        }
                    }

                }
            }
        }

        public SecureString Password
        {
            get
            {
                return m_password;
            }
            set
            {
                if (value != null)
                {
                    m_password = value;
                }
            }
        }

        /// <summary>
        /// The stored domain is returned only for trusted connections, otherwise an empty string;
        /// CreateXml still saves the stored value in both cases.
        /// </summary>
        public string Domain
        {
            get
            {
                if (!this.TrustedConnection)
                {
                    return string.Empty;
                }
                return m_domain;
            }
            set
            {
                if (value != null)
                {
                    m_domain = value;
                }
            }
        }

        public bool UseHttp
        {
            get
            {
                //We always use HTTP. This property is not settable.
                return true;
            }
            set
            {

            }
        }

        public string BaseURLAddress
        {
            get
            {
                return m_baseAddress;
            }
            set
            {
                if (value != null)
                {
                    m_baseAddress = value;
                }
            }

        }

        /// <summary>
        /// Base URL of the OData service: BaseURLAddress plus /Historian/v2/ on premise, or the
        /// Value from the settings endpoint in the cloud. GetRestProxy builds a Uri from it, so a
        /// successful LogOn must have set it before any REST query.
        /// </summary>
        private string RestProxyURL { get; set; }

        public string VirtualDirectoryName
        {
            get
            {
                return m_virtualDirectoryName;
            }
            set
            {
                if (value != null)
                {
                    m_virtualDirectoryName = value;
                }
            }

        }

        public bool RetainPassword
        {
            get
            {
                return m_retainPassword;
            }
            set
            {
                m_retainPassword = value;
            }
        }

        public int LoginTimeout
        {
            get
            {
                return m_connectionTimeout;
            }
            set
            {
                m_connectionTimeout = value;
            }
        }

        public int QueryTimeout
        {
            get
            {
                return m_queryTimeout;
            }
            set
            {
                m_queryTimeout = value;
            }
        }

        public aaServerState State
        {
            get
            {
                return m_state;
            }
        }

        public String LoggedOnToken { get; set; }

        public bool LoggedOn
        {
            get 
            {
                return m_state == aaServerState.LoggedOn;
            }
        }

        public bool QuotedIdentifier
        {
            get
            {
                return m_bQuotedIdentifier;
            }
            set
            {
                if (value != m_bQuotedIdentifier)
                {
                    m_bQuotedIdentifier = value;
                }
            }
        }
        /// <summary>
        /// No database list is available over REST, so each call returns a new empty list.
        /// </summary>
        public System.Collections.ArrayList Databases
        {
            get
            {
                return new ArrayList();
            }
        }
        public string SchemaVersion
        {
            get
            {
                return "N/A";
            }
        }

        public string MachineName
        {
            get
            {
                return "N/A";
            }
        }
        public string ServerName
        {
            get
            {
                return m_name;
            }
        }

        public bool IsCaseSensitive
        {
            get
            {
                //Tag names are always case sensitive on HTTP server
                return true;
            }
        }

        /// <summary>
        /// Fixed version text; ServerVersion, the version checks and the logged-on message all
        /// derive from it.
        /// </summary>
        public string SystemVersion
        {
            get
            {
                return @"23,1,0,0";
            }
        }

        /// <summary>
        /// isOnPrem changes only during LogOn, so before the first logon this reports the online
        /// text.
        /// </summary>
        public string RevisionNumber
        {
            get
            {
                if(!isOnPrem)
                {
                    return "Online Edition";
                }
                else 
                {
                    return "OnPremise Edition";
                }
                
            }
        }

        public bool IsVersion9OrHigher
        {
            get
            {
                return true;
            }
        }

        public bool IsVersion10Pt2OrHigher
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Returns the server version.
        /// </summary>
        public System.Version ServerVersion
        {
            get
            {
                if (this.m_ServerVersion == null)
                {
                    m_ServerVersion = new System.Version(this.SystemVersion.Replace(@",", @".")) ;
                }
                return this.m_ServerVersion;
            }
        }


        public aaInterpolationType InterpolationTypeInteger
        {
            get
            {
                return aaInterpolationType.Stairstep;
            }
        }

        public aaInterpolationType InterpolationTypeReal
        {
            get
            {
                return aaInterpolationType.Linear;
            }
        }

        public string PatchLevel
        {
            get
            {
                return "N/A";
            }
        }
        public string Build
        {
            get
            {
                return "N/A";
            }
        }

        /// <summary>
        /// This property determines the type of datasource the 
        /// server object is tied to. 
        /// </summary>
        public aaServerType ServerType
        {
            get
            {
                return m_ServerType;
            }
            set
            {
                m_ServerType = value;
            }
        }

        /// <summary>
        /// Time handling is fixed at UTC: this registry name, a UTCOffset of 0 and ServerTime all
        /// describe UTC.
        /// </summary>
        public string TimeZoneRegistryName
        {
            get
            {
                return "Universal Coordinated Time";
            }
        }

        public int UTCOffset
        {
            get
            {
                return 0;
            }
        }

        public aaTimeZone TimeZone
        {
            get
            {
                // Looks the zone up in the parent list's time zones, or in a new list while
                // detached; the flag is set even after a failure, so a failed lookup keeps
                // returning null until LogOffCommon clears the flag.
                if (m_timeZoneObtained == false)
                {
                    try
                    {
                        string registryName = this.TimeZoneRegistryName;
                        aaTimeZoneList zones = m_serverList != null ? m_serverList.TimeZones : new aaTimeZoneList();
                        m_timeZone = zones.GetTimeZoneByRegistryName(registryName);
                    }
                    catch (Exception exc)
                    {
                        Logger.LogWarning("TimeZone: " + exc.Message);
                    }

                    m_timeZoneObtained = true;
                }

                return m_timeZone;
            }
        }

        public DateTime ServerTime
        {
            get 
            {
                //Return the DateTime in UTC (GMT) format.
                return DateTime.UtcNow;
            }
        }

        public string AuthenticationMethod
        {
            get
            {
                string authS = "Integrated security";
                // Cloud servers report the localized security text; on-premise servers report
                // Integrated security, whether or not SSO is used.
                if (isOnPrem == false)
                {
                    return s_localizer.GetString("aaHttpServer_Security");
                }
                return authS;
            }
            set
            {                             
                //Do nothing .. we always use integrated security with HTTP
            }
        }

        public string AccessMethod
        {
            get 
            {
                return s_localizer.GetString("aaServer_UsingHTTP");
            }
        }

        public bool AutoConnect
        {
            get;
            set;
        }


        public string UNCPath
        {
            get
            {
                return m_UNCPath;
            }
            set
            {
                if (value != null)
                {
                    m_UNCPath = value;
                }
            }
        }

        public bool IsDualModeEnabled
        {
            get
            {
                return m_bIsDualEnabled;
            }
            set
            {
                m_bIsDualEnabled = value;
            }
        }

        public string ConnectedServer
        {
            get
            {
                return m_connectedServer;
            }

        }

        /// <summary>
        /// Test the connection.  Returns the boolean indicating the connection 
        /// and status in string stateMsg.
        /// </summary>
        /// <param name="statusMessage">status of the connection to the server.</param>
        /// <returns>whether the Test was successful or not.</returns>
        public bool Test(out string statusMessage)
        {   
            // LogOn starts by logging off any existing session, and a successful test logs off
            // again, which stops reconnection and clears AutoConnect; either way the server is not
            // logged on afterwards.
            if (LogOn(out statusMessage)) 
            {
                LogOff();                
                return true;
            }

            return false;     
        }


        /// <summary>
        /// Returns true without work when already logged on; otherwise it logs on only when
        /// AutoConnect is on and credentials were set, as an interactive logon with the database
        /// check.
        /// </summary>
        public bool LogonObeyingAutoConnect()
        {
            //For SOFE connections, do not bother with Logon.
            if (RESTNotSupportedForAddin)
            {
                //This is for SOFE and is not supported.
                return false;
            }
            if (this.LoggedOn == true)
            {
                return true;
            }

            if ((this.AutoConnect == true) && (m_bCredentialsSet == true))
            {
                string stateMsg;
                return (LogOn(out stateMsg, m_connectionTimeout, true, false));
            }

            return false;
        }


        /// <summary>
        /// The three public logon methods all clear the dual-mode fields and the retry count first;
        /// they differ only in the arguments passed on: LogOn uses check true and passive false,
        /// LogIn passes the caller's passive flag, LogOnNoDBCheck uses check false.
        /// </summary>
        public bool LogOn(out string statusMessage)
        {
            m_bIsDualEnabled = false;
            m_PartnerForConnectedServer = string.Empty;
            m_iHistorianServerVersion = 0;
            m_primaryServerMachineName = string.Empty;
            m_iNumberOfRetries = 0;
            m_connectedServer = string.Empty;
            //For SOFE connections, do not bother with Logon.
            if (RESTNotSupportedForAddin)
            {
                //This is for SOFE and is not supported.
                statusMessage = "REST Connection not Supported.";
                return false;
            }
            return LogOn(out statusMessage,m_connectionTimeout,true, false);
        }


        public bool LogIn(out string statusMessage, bool passiveCall)
        {
            m_bIsDualEnabled = false;
            m_PartnerForConnectedServer = string.Empty;
            m_iHistorianServerVersion = 0;
            m_primaryServerMachineName = string.Empty;
            m_iNumberOfRetries = 0;
            m_connectedServer = string.Empty;
            //For SOFE connections, do not bother with Logon.
            if (RESTNotSupportedForAddin)
            {
                //This is for SOFE and is not supported.
                statusMessage = "REST Connection not Supported.";
                return false;
            }
            return LogOn(out statusMessage, m_connectionTimeout, true, passiveCall);
        }


        public bool LogOnNoDBCheck(out string statusMessage)
        {
            m_bIsDualEnabled = false;
            m_PartnerForConnectedServer = string.Empty;
            m_iHistorianServerVersion = 0;
            m_primaryServerMachineName = string.Empty;
            m_iNumberOfRetries = 0;
            m_connectedServer = string.Empty;
            //For SOFE connections, do not bother with Logon.
            if (RESTNotSupportedForAddin)
            {
                //This is for SOFE and is not supported.
                statusMessage = "REST Connection not Supported.";
                return false;
            }

            return LogOn(out statusMessage, m_connectionTimeout, false, false);
        }


        /// <summary>
        /// This function forces a quick logon, primarily used when the server reconnects.
        /// </summary>
        public bool QuickLogon()
        {
            //For SOFE connections, do not bother with Logon.
            if (RESTNotSupportedForAddin)
            {
                //This is for SOFE and is not supported.
                return false;
            }
            // Unlike the public methods, it keeps m_iNumberOfRetries and the partner fields, which
            // is what bounds the failover retries in LogOn; the 1 second timeout only appears in
            // the logging-on message.
            if (this.LoggedOn == true)
            {
                return true;
            }
            
            string stateMsg;
            return (LogOn(out stateMsg,1, m_dbCheck, false));
        }

        /// <summary>
        /// Chooses client id, authority, redirect and logout addresses by substring tests on
        /// BaseURLAddress, and the first match wins. The test branch must stay ahead of the
        /// production branch, because one of its markers also contains the text online that the
        /// production branch tests. Configured app settings override the built-in values through
        /// ??, except in the final branch, which uses built-in values only.
        /// </summary>
        private LoginDialogOptions getAuth0Options()
        {
            // Authorization-code flow; the offline_access scope asks the identity service for a
            // refresh token as well.
            LoginDialogOptions loginOptions = new LoginDialogOptions() { ResponseType = "code" };
            loginOptions.Scopes = new List<string>() { "openid", "profile", "email", "offline_access" };
            loginOptions.ValidateMissingContextClaims = true;
            loginOptions.Extra = new { enabled = "true" };
            // Audience keeps this value unless the test or production branch below replaces it.
            loginOptions.Audience = "https://int.online.example";
           
            if (this.BaseURLAddress.Contains("portal.dev-insight.capdev"))
            {
                loginOptions.ClientId = "<dev-client-id>";
                loginOptions.Authority = authorityDevConfig ?? "https://signin.dev-connect.example";//Authority
                loginOptions.RedirectUri = new Uri(redirectDevUriConfig ?? "https://portal.dev-insight.capdev-connect.example");
                loginOptions.AdditionalLogoutUri = new Uri(additionalDevLogoutUriConfig ?? "https://identity.capdev-connect.example/identity/signout/complete");
               

            }
            else if (this.BaseURLAddress.Contains("portal.qa-insight.capdev"))
            {
                loginOptions.ClientId = "<dev-client-id>";
                loginOptions.Authority = authorityQaConfig ?? "https://signin.dev-connect.example";//Authority
                loginOptions.RedirectUri = new Uri(redirectQaUriConfig ?? "https://portal.qa-insight.capdev-connect.example");
                loginOptions.AdditionalLogoutUri = new Uri(additionalQaLogoutUriConfig ?? "https://identity.capdev-connect.example/identity/signout/complete");
                   
         }
            else if (this.BaseURLAddress.Contains("portal.int-insight.test")|| this.BaseURLAddress.Contains("int.online"))
            {
                loginOptions.ClientId = "<test-client-id>";
                loginOptions.Authority = authorityTestConfig ?? "https://signin.test-connect.example";
                loginOptions.RedirectUri = new Uri(redirectTestUriConfig ?? "https://portal.int-insight.test-connect.example");
                loginOptions.AdditionalLogoutUri = new Uri(additionalTestLogoutUriConfig ?? "https://identity.test-connect.example/identity/signout/complete");
                loginOptions.Audience = "https://int.online.example";

                    

            }
            else if (this.BaseURLAddress.Contains("online") || this.BaseURLAddress.Contains("online-eu") || this.BaseURLAddress.Contains("online-au"))
            {
                loginOptions.ClientId = "<prod-client-id>";
                loginOptions.Authority = authorityProdConfig ?? "https://signin.connect.example";
                loginOptions.RedirectUri = new Uri(redirectProdUriConfig ?? "https://insight.connect.example");
                loginOptions.AdditionalLogoutUri = new Uri(additionalProdLogoutUriConfig ?? "https://identity.connect.example/identity/signout/complete");
                loginOptions.Audience = "https://online.example";
            }

            else
            {
                loginOptions.ClientId = "<dev-client-id>";
                loginOptions.Authority = "https://signin.dev-connect.example";//Authority
                loginOptions.RedirectUri = new Uri("https://portal.dev-insight.capdev-connect.example");
                loginOptions.AdditionalLogoutUri = new Uri("https://identity.capdev-connect.example/identity/signout/complete");
            }
            return loginOptions;
        }
        /// <summary>
        /// Copies the chosen options into a separate instance for the sign-in dialog; unlike the
        /// source it puts the audience into Extra and sets AlwaysSignIn to true.
        /// </summary>
        private LoginDialogOptions GetLoginDialogOptions(LoginDialogOptions loginOptions)
        {
            var options = new LoginDialogOptions();
            options.Authority = loginOptions.Authority;
            options.Scopes = loginOptions.Scopes;
            options.ClientId = loginOptions.ClientId;
            options.RedirectUri = loginOptions.RedirectUri;
            options.AdditionalLogoutUri = loginOptions.AdditionalLogoutUri;
            options.ValidateMissingContextClaims = loginOptions.ValidateMissingContextClaims;
            options.Audience = loginOptions.Audience;
            options.Extra = new { audience = loginOptions.Audience };
            options.ResponseType = loginOptions.ResponseType;
            options.AlwaysSignIn = true;
            return options;


        }

        /// <summary>
        /// Combines the getAuth0Options result, a login dialog given the copied options,
        /// refresh-token storage constructed with the chosen client id and a token cache; GetToken
        /// calls it once per sign-in.
        /// </summary>
        private void BuildConnection()
        {
            _options = getAuth0Options();
            _connection = new UserConnection(_options, new System.Net.Http.HttpClient(), new Aveva.Connect.Sdk.Winforms.Edge.LoginDialog(GetLoginDialogOptions(_options), new System.Net.Http.HttpClient()), new ProgramDataRefreshTokenStorage(_options.ClientId), new DefaultConnectionTokenCache());
        }


        /// <summary>
        /// Runs on the calling UI thread; LogOn does not await it but polls its status while
        /// pumping messages, and then reads the token from logontoken.
        /// </summary>
        private async Task<string> GetToken()
        {
            BuildConnection();
            Cursor.Current = Cursors.WaitCursor;
            var accessToken = await _connection.GetAccessTokenAsync();
            logontoken = accessToken;
            Cursor.Current = Cursors.WaitCursor;
            return accessToken;
        }

        /// <summary>
        /// Replaces the bearer token; GetRestProxy's request handler reads LoggedOnToken when each
        /// request is sent, so containers created earlier also send the new token.
        /// </summary>
        public void UpdateToken(string token)
        {
            Logger.LogInfo("HttpsServer : Token Refreshed ...");
            this.LoggedOnToken = token;
        }

        [PermissionSet(SecurityAction.Demand, Name = "Execution")]
        private bool LogOn(out string statusMessage, int connectionTimeout, bool doDBCheck, bool passiveCall)
        {
            // ServicePointManager settings are process-wide, so this TLS protocol choice also
            // applies to every later HttpWebRequest and OData call in the process.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.SystemDefault;


            // The cursor is saved before any exit path; the finally block restores it on every
            // return inside the try, including the early ones.
            Cursor currentCursor = System.Windows.Forms.Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            // Stored before anything can fail, so retries through QuickLogon use the same
            // doDBCheck value.
            m_dbCheck = doDBCheck;
            string conComErrMessageTrusted = "Connection was not successful with secured server " + this.ServerName;
            string connectionClosedMessage = "The underlying connection was closed: An unexpected error occurred on a send";
            string trustRelationshipMessage = "The underlying connection was closed: Could not establish trust relationship for the SSL/TLS secure channel.";
            string conComErrMessageTrustedNoRecycle = "Could not establish trust relationship for the SSL/TLS secure channel. Please install the security certificate into the Trusted Root Certification Authorities store and try again.";
            // Tears down any current session first, so a failed attempt leaves the server logged
            // off rather than on its old connection.
            LogOffCommon();

            SetState(aaServerState.AttemptingLogon, s_localizer.Format("aaServer_LoggingOnMessage", connectionTimeout));

            // An on-premise address must match the configured pattern and contain no .com; every
            // other address, including an empty one, goes to the cloud branch.
            Regex onPrem = new Regex(aaServerConstants.ONPREMISEURLPATTERN, RegexOptions.Compiled);
            try
            {
                if (onPrem.Match(BaseURLAddress).Success && !this.BaseURLAddress.Contains(".com"))
                {
                    isOnPrem = true;
                   
                    // The SSO path needs the license flag and AIM_SSO, and then the parent list
                    // must already hold a token. Without one, a passive call fails with a short
                    // message, while an interactive call tells the user to sign in from the
                    // profile menu.
                    if (isSSOEnabled && this.AIMSSOEnabled)
                    {
                        if (m_serverList.GetAuthenticationToken() != null)
                        {
                            LoggedOnToken = ElleLix.HistClient.Util.aaUtilities.SecureToStringConvt(m_serverList.GetAuthenticationToken());
                        }
                        else
                        {
                            if (passiveCall == true)
                            {
                                statusMessage = "SSO Passive Login Failed";

                                return false;
                            }

                            Logger.LogInfo("No valid token available. Initiate sign in from profile menu in titile bar.");
                            statusMessage = "No valid token available. Initiate sign in from profile menu in titile bar.";
                            return false;
                        }
                    }

                    // Sets RestProxyURL from the base address, then reads the HistorianPartner
                    // system parameter as a reachability check: a failing request throws into the
                    // catch below, and the result itself is not used.
                    GetOnpremiseProxy();
                    var settings = GetRestProxy().SystemParameters.AddQueryOption("$filter", "Name eq 'HistorianPartner'").Execute();
                }
                else
                {
                    // Cloud sign-in needs an interactive dialog, so design-time hosts stop here
                    // with the DesignModeSet message and stay logged off.
                    if (this.IsDesignMode())
                    {
                        LogOffCommon();
                        statusMessage = "DesignModeSet";
                        return false;
                    }
                    if (string.IsNullOrEmpty(this.BaseURLAddress))
                    {
                        throw new SecurityException(s_localizer.GetString("aaServer_UrlEmpty"));
                    }
                    // Sleep for 100 milisecinds as windows is taking some time to come up in loading the url
                    System.Threading.Thread.Sleep(100);

                    // Sleeping 100 ms first gives the sign-in window time to load the address
                    // before the token is requested.
                    Task<string> token = GetToken();

                    // The token task is awaited by polling, with DoEvents pumping messages so the
                    // sign-in dialog on this UI thread can run, until the sign-in completes, fails
                    // or is cancelled.
                    do
                    {
                        Application.DoEvents();
                        if (token.Status == TaskStatus.RanToCompletion)
                        {
                            // The value comes from logontoken, not token.Result; GetToken writes
                            // that field before its task completes.
                            this.LoggedOnToken = this.logontoken;
                            break;
                        }
                        else if (token.Status == TaskStatus.Faulted || token.Status == TaskStatus.Canceled)
                        {
                            throw new SecurityException("Invalid LoggedOnToken");
                        }
                    } while (true);

                    // A completed sign-in that produced an empty token is treated as a failure
                    // too.
                    if (string.IsNullOrEmpty(this.LoggedOnToken))
                    {
                        throw new SecurityException("Invalid LoggedOnToken");
                    }

                    // Resolves RestProxyURL from the portal's settings endpoint; an exception
                    // there fails the logon through the catch block.
                    GetNCHUrl();
                }

            }
            catch (Exception ex)
            {
                Logger.LogTrace("LogOn: " + ex.Message);
                // With a partner configured, a failure switches to dual mode and retries through
                // QuickLogon up to three times. QuickLogon re-enters this method, so a success
                // deep in the retry chain returns true all the way out; the 10 second interval
                // applies if the reconnect timer is armed later.
                if (!string.IsNullOrEmpty(m_PartnerForPrimayServer))
                {
                    m_PartnerForConnectedServer = m_PartnerForPrimayServer;
                    m_reconnectInterval = 10;
                    m_bIsDualEnabled = true;
                    m_bIsSwitched = true;
                    statusMessage = string.Empty;
                    // Example: the first failure counts 1 and retries, the second counts 2, the
                    // third counts 3; the fourth finds the count at 3, logs that both connections
                    // are lost and falls through to build the error message.
                    if (this.m_iNumberOfRetries < 3)
                    {
                        m_iNumberOfRetries++;
                        Logger.LogTrace("Attempting reconnection for " + m_iNumberOfRetries.ToString());
                        if (this.QuickLogon() == true)
                        {
                            return true;
                        }
                    }
                    else
                    {
                        Logger.LogInfo(s_localizer.Format("aaBothConnectionsLost"));
                    }

                }

                //Let us try to throw a user friendly and helpful error message out.
                //Let us do some custom fornatting of exception msgs.
                if (ex.Message.Contains(connectionClosedMessage))
                {
                    // Known transport failures are turned into friendlier text by substring
                    // matches on the message; 405 and 401 replies from the OData client report
                    // that inner exception's own message, and anything else passes ex.Message
                    // through.
                    statusMessage = conComErrMessageTrusted;
                }
                else if (ex.Message.Contains(trustRelationshipMessage))
                {
                    statusMessage = conComErrMessageTrustedNoRecycle;
                }
                else if (ex.InnerException is Microsoft.OData.Client.DataServiceClientException &&  (ex.InnerException as Microsoft.OData.Client.DataServiceClientException).StatusCode == 405)
                {
                    statusMessage = (ex.InnerException as Microsoft.OData.Client.DataServiceClientException).Message;
                }
                else if (ex.InnerException is Microsoft.OData.Client.DataServiceClientException && (ex.InnerException as Microsoft.OData.Client.DataServiceClientException).StatusCode == 401)
                {
                    statusMessage = (ex.InnerException as Microsoft.OData.Client.DataServiceClientException).Message;
                }
                else
                {
                    statusMessage = ex.Message;
                }

                //Change the state to Loggedoff.
                SetState(aaServerState.LoggedOff, statusMessage);

                return false;
            }

            finally
            {
                // Restore the earlier current cursor whatever may happen
                Cursor.Current = currentCursor;
            }

            // Runs after the REST route is set up, so dimension colours load through the new proxy
            // before the state becomes LoggedOn.
            UpdateDimensionColor();
            // MachineName returns N/A, so the message shows N/A together with the fixed system
            // version.
            statusMessage = s_localizer.Format("aaServer_LoggedOnMessage", this.MachineName, this.SystemVersion);
            SetState(aaServerState.LoggedOn, statusMessage);
            AutoConnect = true;
            // A successful logon stops any pending reconnect timer and resets failover: dual mode
            // off, interval back to 120 seconds, retries to zero, connected server set to this
            // name.
            DisableReconnection();
            m_bIsDualEnabled = false;
            m_reconnectInterval = 120;
            m_iNumberOfRetries = 0;
            m_connectedServer = m_name;
            m_state = aaServerState.LoggedOn;


            // Last step: the parent list refreshes its tag list for this server under the
            // connected server name.
            this.UpdateTagList();
            return true;
        }

        /// <summary>
        /// Decodes the token payload into a dictionary and returns its tenantid claim as text, or
        /// an empty string when the claim is missing or null; a validation failure is rethrown as
        /// SecurityException with the original message appended.
        /// </summary>
        public string GetTenantId(string rawToken)
        {
            string tenantId = string.Empty;
            try
            {
                string token = JsonWebToken.Decode(rawToken, string.Empty, false);
                var tokenObj = JsonWebToken.JsonSerializer.Deserialize<Dictionary<string, object>>(token);
                if (tokenObj != null && tokenObj.ContainsKey("tenantid") && tokenObj["tenantid"] !=null)
                {
                    tenantId = tokenObj["tenantid"].ToString();
                }
            }
            catch (System.IdentityModel.Tokens.SecurityTokenValidationException ex)
            {
                throw new System.Security.SecurityException("Invalid token" + ex.Message);
            }
            return tenantId;
        }

        /// <summary>
        /// Uses the base address to determine the URL of the proxy.
        /// Assumes the IIS proxy is in a subdirectory called Historian/v2.
        /// </summary>
        private void GetOnpremiseProxy()
        {

            //Makes the URL from the BaseURLAddress.
            RestProxyURL = this.BaseURLAddress + "/Historian/v2/";
        }

        /// <summary>
        /// Creates a web request from the URL provided. Sets the name of the client
        /// as a custom HTTP header so that the proxy knows which client made the
        /// request.
        /// </summary>
        private System.Net.HttpWebRequest CreateWebRequest(string url)
        {
            System.Net.HttpWebRequest hwreqObject = WebRequest.Create(new Uri(url)) as System.Net.HttpWebRequest;
            hwreqObject.Headers.Add(m_clientNameHttpHeader);

            // Redirects are not followed automatically, so a 301 comes back as the response itself
            // and GetNCHUrl follows it by hand.
            hwreqObject.AllowAutoRedirect = false;
            hwreqObject.MaximumAutomaticRedirections = 1;

            return hwreqObject;
        }


        private void GetNCHUrl()
        {

            // Settings endpoint on the portal whose JSON reply carries the proxy URL under the key
            // Value.
            string serviceUrl = this.BaseURLAddress + "/api/settings?name=WWO.NCHUrlV2";

            using (System.Net.HttpWebResponse resp = CreateWebRequest(serviceUrl).GetResponse() as System.Net.HttpWebResponse)
            {
                // A permanent redirect is followed exactly one hop, with a new request that again
                // carries the client-name header; any other status that reaches this check throws.
                // Error statuses usually surface earlier as a WebException from GetResponse, which
                // LogOn's catch handles.
                if (resp.StatusCode == System.Net.HttpStatusCode.MovedPermanently)
                {
                    string redirectUrl = resp.Headers["Location"];

                    using (System.Net.HttpWebResponse webResp = CreateWebRequest(redirectUrl).GetResponse() as System.Net.HttpWebResponse)
                    {
                        ReadResponseStream(webResp);
                    }
                }
                else if (resp.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    ReadResponseStream(resp);
                }
                else
                {
                    throw new SecurityException("Could not locate the Historian Server. Please contact cloud Administrator.");
                }
            }
        }

        void CreateTemporaryHierarchicalTable()
        {
        }

        /// <summary>
        /// Reads the REST proxy URL from the response stream.
        /// </summary>
        /// <param name="resp"></param>
        private void ReadResponseStream(System.Net.HttpWebResponse resp)
        {
            using (StreamReader streamReader = new System.IO.StreamReader(resp.GetResponseStream()))
            {
                Dictionary<string, string> keyValues = null;
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // Lifts JavaScriptSerializer's default length cap so that a long settings reply
                // still parses.
                serializer.MaxJsonLength = Int32.MaxValue;
                try
                {
                    string jsonResponseFromNchUri = streamReader.ReadToEnd();
                    // If parsing fails, keyValues stays null and the server is reported as not
                    // located.
                    keyValues = serializer.Deserialize<Dictionary<string, string>>(jsonResponseFromNchUri);

                }
                catch (Exception ex)
                {
                    Logger.LogTrace("GetNCHUrl::Error occured while Reading: " + ex.ToString());
                }
                // A null keyValues is treated as an empty dictionary; only the key Value, matched
                // exactly, sets RestProxyURL.
                foreach (KeyValuePair<string, string> kvp in keyValues ?? new Dictionary<string, string>())
                {
                    if (kvp.Key.Equals("Value", StringComparison.CurrentCulture))
                    {
                        RestProxyURL = kvp.Value;
                    }
                }

                // No URL found means a SecurityException, which LogOn reports as a failed logon.
                if (string.IsNullOrEmpty(RestProxyURL))
                {
                    throw new SecurityException("Could not locate the Historian Server. Please contact cloud Administrator.");
                }
            }
        }

        /// <summary>
        /// Returns if server version is 10.0.X.X
        /// </summary>
        private bool IsServerGreaterOrEqual10AndLowerThan10Pt5
        {
            get
            {
                bool isMatched = false;
                try
                {
                    string serverVersion = this.SystemVersion;
                    if (!string.IsNullOrWhiteSpace(serverVersion))
                    {
                        System.Version sVersion = new System.Version(serverVersion.Replace(@",", @"."));
                        
                        if (sVersion >= new System.Version("10.0.0.0") && sVersion < new System.Version("10.5.0.0"))
                        {
                            isMatched = true;
                        }
                        else
                        {
                            isMatched = false;
                        }
                    }
                }
                catch (Exception exc)
                {
                    Logger.LogTrace(@"Failed to get the verion of the Historian. Error = " + exc);
                }

                return isMatched;
            }
        }

        /// <summary>
        /// Returns the license server configured on the server.
        /// </summary>
        /// <returns></returns>
        public String GetLicenseServer()
        {
            String licenseserver = String.Empty;
            // The service is asked only for system parameters named LicenseServer, so at most that
            // entry comes back.
            var sysparam = GetRestProxy().SystemParameters.AddQueryOption("$filter", "Name eq 'LicenseServer'").Execute();
            if (sysparam != null)
            {
                // An empty result, with no LicenseServer parameter, gives an empty string.
                licenseserver = sysparam.FirstOrDefault()?.Value ?? String.Empty;
            }
            return licenseserver;
        }


        /// <summary>
        /// UpdateTags.
        /// </summary>
        private void UpdateTagList()
        {
            if (m_serverList != null)
            {
                m_serverList.UpdateTagList(this,m_connectedServer);
            }
        }

        /// <summary>
        /// UpdateDimensionColor.
        /// </summary>
        private void UpdateDimensionColor()
        {
            // The dictionary is cleared only after the query object is obtained, and enumerating
            // the query sends the request. Dimensions with a blank colour get no entry, so
            // GetDimensionColor returns Color.Empty for them; a 503 from the service marks the
            // server LoggedOff.
            try
            {
                DataServiceQuery<aaNCHRestClient.v2.EngineeringUnitDimension> dimensions = GetRestProxy().EngineeringUnitDimension;
                dimColorList.Clear();
                foreach (var dimension in dimensions)
                {
                    if (!string.IsNullOrWhiteSpace(dimension.Color))
                    {
                        dimColorList.Add(dimension.Dimension, PrepareColor(dimension.Color));
                    }
                }
            }
            catch (DataServiceQueryException ex)
            {
                Logger.LogTrace(string.Format($"HttpServer:UpdateDimensionColor, REST API '{ex.Response.Query.RequestUri}' is failed. {ex.Message}"));
                if (ex.Response.StatusCode == 503)
                {
                    SetState(aaServerState.LoggedOff, ex.Message);
                }
            }
        }

        /// <summary>
        /// Parses the hex text without # as an int and splits it into bytes. Example: #FF8000 gives
        /// 0x00FF8000; on a little-endian machine the bytes are 00 80 FF 00, so byte 2 (FF) is red,
        /// byte 1 (80) green and byte 0 (00) blue, an opaque orange 255,128,0.
        /// </summary>
        private System.Drawing.Color PrepareColor(string strColor)
        {
            Byte[] colorBytes = BitConverter.GetBytes(Convert.ToInt32(strColor.Replace("#", ""), 16));

            return Color.FromArgb(255, colorBytes[2], colorBytes[1], colorBytes[0]);
        }

        /// <summary>
        /// Log off the current instance.
        /// </summary>
        public void LogOff()
        {
            // With SSO active and an authentication object present, the SSO logoff form handles
            // the session and may replace that object through ref, and the reconnect timer is left
            // alone. Otherwise the session is closed and any reconnect timer stopped. Exceptions
            // are only logged.
            try
            {
                //If SSO is not enabled then perform usual Logoff steps.
                //If SSO is enabled, need to handle all the logoff scenarios. Either a complete logoff or logoff from profile configuration pane.
                
                if (isSSOEnabled && ssoClientAuthenticationObj != null)// If SSO is enabled.
                {
                    SSOLoginForm.ShowLogOff(ref ssoClientAuthenticationObj);
                    
                }
                else
                {
                    
                    LogOffandDisableReconnection();
                }
               
            }
            catch (Exception exc)
            {
                Logger.LogWarning("LogOff Exception: " + exc.Message);
            }
        }

        private void LogOffandDisableReconnection()
        {
            LogOffCommon();
            DisableReconnection();
        }

        /// <summary>
        /// Common logoff method used by LogOff and LogIn
        /// </summary>
        private void LogOffCommon()
        {
            // SOFE servers keep no session: the state only reflects whether the UNC folder exists,
            // and the parent list is not notified.
            if(m_ServerType == aaServerType.ServerTypeSOFE)
            {
                if(Directory.Exists(m_UNCPath))
                {   
                     m_state = aaServerState.NotLoggedOn;
                }
                else
                {
                    m_state = aaServerState.LoggedOff;
                }
                return;
            }
            // AutoConnect is cleared on every non-SOFE logoff; LogOn sets it back only on success,
            // and CheckForClosed sets it again before arming reconnection.
            lock (m_LogOnLogOffLock)
            {
                m_userKey = 0;
                m_timeZoneObtained = false;
                m_timeZone = null;
                m_utcOffsetObtained = false;
                AutoConnect = false;
                // Connections are closed and dropped only when both exist, and each is closed only
                // if it is not already closed.
                if ((m_connection != null) && (m_workerConnection != null))
                {
                    try
                    {
                        lock (m_connectionLock)
                        {
                            if (ConnectionState.Closed != m_connection.State)
                            {
                                m_connection.Close();
                            }
                            if (ConnectionState.Closed != m_workerConnection.State)
                            {
                                m_workerConnection.Close();
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        Logger.LogWarning("Error in logging off: " + exc);
                    }

                    m_connection = null;
                    m_workerConnection = null;
                }
            }


            // The parent list is told about NotLoggedOn after the logoff lock has been released.
            SetState(aaServerState.NotLoggedOn, s_localizer.GetString("aaServer_LoggedOffMessage"));
        }


        private void DisableReconnection()
        {
            // Disposing and nulling the timer under the lock lets EnableServerReconnection create
            // a fresh one later.
            lock (m_reconnectLock)
            {
                if (m_reconnectTimer != null)
                {
                    m_reconnectTimer.Dispose();
                    m_reconnectTimer = null;
                }
            }
        }

        /// <summary>
        /// Called whenever a server is updated, in case lists are to be notified.
        /// </summary>
        public void Update()
        {
            if (m_serverList != null)
            {
                m_serverList.Update(this);
            }
        }

        /// <summary>
        ///Create and return a DataView executing the SQL query specified by the given command text.
        /// </summary>
        /// <param name="commandText">the SQL query.</param>
        /// <returns>The specified DataView.</returns>
        public DataView CreateDataView(string commandText)
        {
            // Holds the connection lock for the whole call, so callers locking ConnectionLock
            // wait; CreateDataViewNoLock itself returns a new empty view without running the
            // command.
            DataView view;

            lock (m_connectionLock)
            {
                view = CreateDataViewNoLock(commandText);
            }

            return view;
        }
        public DataView CreateDataViewForWorker(string commandText, List<SqlParameter> param = null)
        {
            return CreateDataViewForWorkerOnConnection2(commandText, param);
        }

        /// <summary>
        /// Gets alarm history data for the specified tags, in the specified period.
        /// </summary>
        /// <param name="tags">Identifies the tags to return data for.</param>
        /// <param name="startTime">the earliest period to return data for.</param>
        /// <param name="endTime">the latest period to return data for.</param>
        /// <returns>A data view containing the alarm history.</returns>
        [PermissionSet(SecurityAction.Demand, Name = "Execution")]
        [SecurityPermissionAttribute(SecurityAction.Assert, ControlThread = true)]
        public DataView GetAlarmsData(ArrayList tags, DateTime startTime, DateTime endTime)
        {
            // No alarm history is read over REST; the result is an empty view with no columns.
            return new DataTable().DefaultView;
        }
        
        /// <summary>
        /// Gets process history data for the specified tags, in the specified period.
        /// </summary>
        /// <param name="tags">Identifies the tags to return data for.</param>
        /// <param name="options">The retrieval options (e.g. retrieval mode, etc).</param>
        /// <param name="startTime">the earliest period to return data for.</param>
        /// <param name="endTime">the latest period to return data for.</param>
        /// <returns>A data view containing the process history.</returns>
        [PermissionSet(SecurityAction.Demand, Name = "Execution")]
        [SecurityPermissionAttribute(SecurityAction.Assert, ControlThread = true)]
        public DataView GetProcessData(ArrayList tags, aaRetrievalOptions options, DateTime startTime, DateTime endTime)
        {
            // The thread culture is switched to en-US with ":" as the time separator while the
            // query string is built, and restored on every way out.
            Thread savedThread = Thread.CurrentThread;
            CultureInfo cultureInfo = savedThread.CurrentCulture;
            CultureInfo enUs = new CultureInfo("en-US");
            enUs.DateTimeFormat.TimeSeparator = ":";//force date conversion set timse format for mm:dd:yyyy hh:mm:ss for mssql date conversion
            // The thread culture is replaced only when its time separator is not a colon; the
            // finally block restores the saved culture either way.
            if (cultureInfo.DateTimeFormat.TimeSeparator != enUs.DateTimeFormat.TimeSeparator)
            {
                savedThread.CurrentCulture = enUs;
            }

            try
            {
                // A null options object returns null without any request.
                if (!object.Equals(options, null))
                {
                    DateTime actualStartTime = startTime;
                    ArrayList SQLMovingAverageColumnOrder = new ArrayList();
                
                    //This function only creates the query string needed for moving averages. It does not execute the query.
                    //Execution happens below through GetCloudProcessData
                    options.GetProcessDataQueryString(this, tags, startTime, endTime, out SQLMovingAverageColumnOrder);

                    // With moving averages on, retrieval starts at options.MovingAvgStartTime
                    // instead of startTime.
                    if (options.MovingAverageValues > 0)
                    {
                        actualStartTime = options.MovingAvgStartTime;
                    }

                    DataView processData = GetCloudProcessData(options, tags, actualStartTime, endTime).DefaultView;
                    // GetProcessDataQueryString fills SQLMovingAverageColumnOrder; a non-empty
                    // list means averages are computed on the returned rows.
                    if (SQLMovingAverageColumnOrder.Count > 0)
                    {
                        // compute moving averages:
                        options.ComputeMovingAverages(processData, SQLMovingAverageColumnOrder);
                    }
                
                    return processData;
                }
                return null;
            }
            finally
            {
                savedThread.CurrentCulture = cultureInfo;
            }
        }

        /// <summary>
        /// Returns only the column layout with no rows; every filter argument is ignored.
        /// </summary>
        public DataView GetAnnotations(IEnumerable tags, IEnumerable ignoredTags, DateTime startTime, DateTime endTime, bool publicUser, bool allUsers)
        {
            DataTable columns = new DataTable();
            columns.Columns.Add("AnnotationKey", Type.GetType("System.Int32"));
            columns.Columns.Add("UserKey", Type.GetType("System.Int32"));
            columns.Columns.Add("UserName", Type.GetType("System.String"));
            columns.Columns.Add("TagName", Type.GetType("System.String"));
            columns.Columns.Add("DateCreated", Type.GetType("System.DateTime"));
            columns.Columns.Add("Content", Type.GetType("System.String"));
            columns.Columns.Add("DateTime", Type.GetType("System.DateTime"));
            columns.Columns.Add("Value", Type.GetType("System.Double"));

            return columns.DefaultView;
        }

        public int AddAnnotation(aaTag tag, DateTime startTime, bool publicUser, string content)
        {
            // A null tag returns -1 without running anything.
            if (object.Equals(tag, null))
            {
                return -1;
            }
            // publicUser adds @UserKey=0, the time is converted from UTC through FromUTC, and
            // @Value is fixed at -10000; the new key is read as an int from the first cell of the
            // result.
            return ExecuteSingleIntValueCommand("DECLARE @res int " +
                "EXEC @res=" +  s_annotationInsertSP + ( (publicUser) ? " @UserKey=0, " : " ") + 
                "@TagName=" + aaSqlTools.SingleQuote(tag.Name) + ", " +
                "@Content=N" + aaSqlTools.SingleQuote(content) + ", " +
                "@DateTime=" + aaSqlTools.SingleQuote(aaSqlTools.DateTimeToString(FromUTC(startTime))) + ", " +
                "@Value=-10000 " +
                "SELECT idReturned=@res");
        }

        public void UpdateAnnotation(int key, aaTag tag, DateTime when, bool bPublic, string content)
        {
            if (object.Equals(tag, null))
            {
                return;
            }

            int rowsUpdated = 0;
      
            // Same argument layout as AddAnnotation, with the annotation key first and bPublic
            // adding @UserKey=0; the check below accepts exactly one updated row.
            rowsUpdated = ExecuteNonQuery("EXEC " + s_annotationUpdateSP + " "                 +
                "@AnnotationKey= " + key.ToString()                                 +
                ((bPublic) ? ", @UserKey=0, " : ", ")                               +
                "@TagName=" + aaSqlTools.SingleQuote(tag.Name)                                 +
                ", @Content=N" + aaSqlTools.SingleQuote(content)                               +
                ", @DateTime=" + aaSqlTools.SingleQuote(aaSqlTools.DateTimeToString(FromUTC(when)))       +
                ", @Value=-10000");

            //Cross Check that the SP actually updated the right number of rows.
            if (rowsUpdated != 1)
            {
                throw new ApplicationException(s_localizer.Format("aaServer_UnexpectedNumberOfRowsUpdated", rowsUpdated));
            }
        }

        public void RemoveAnnotation(int key)
        {
            int rowsDeleted = 0;

            rowsDeleted = ExecuteNonQuery("EXEC " + s_annotationDeleteSP + " " +
    "@AnnotationKey= " + key.ToString());
            // A count of zero throws; any positive count is accepted.
            if (rowsDeleted == 0)
            {
                throw new ApplicationException(s_localizer.Format("aaServer_UnexpectedNumberOfRowsDeleted", rowsDeleted));
            }
        }

        /// <summary>
        /// If ContextKey is not specified then list all available LimitContexts.
        /// </summary>
        public DataView GetAlarmLimitContexts()
        {
            return CreateDataView("SELECT ContextKey, Description FROM Context");
        }

        /// <summary>
        /// Gets all the tags for a passed in context.  
        /// Set contextKey to -1 if you want to retreive limits from all contexts, and for
        /// a multiple contexts to support Limit Project functionality in the Alarm DB Logger.
        /// </summary>
        public DataView GetAlarmLimits( ICollection tags, int contextKey )
        {
            // Tag names are quoted and listed by aaSqlTools.ListTagNames, and contextKey is
            // appended as a number.
            return CreateDataView( "SELECT l.TagName, ln.Name, l.Value, Unit, l.LimitType " +
                "FROM Limit l JOIN LimitName ln ON l.LimitNameKey=ln.LimitNameKey JOIN AnalogTag at ON at.TagName = " +
                "l.TagName JOIN EngineeringUnit eu ON at.EUKey = eu.EUKey WHERE " +
                " l.TagName IN (" + aaSqlTools.ListTagNames(tags) + ") AND Checked = 1 AND ContextKey = " + contextKey.ToString());
        }


        /// <summary>
        /// Returns all the tags in the given group that are not ignored, and whether they are shown or hidden.
        /// </summary>
        /// <param name="eventTag">the snapshot event tag.</param>
        /// <param name="tagType">the type of tag to include (e.g. analog, discrete, string).</param>
        /// <returns>A DataView containing the data.</returns>
        public DataView GetSnapshotTags(aaTag eventTag, int tagType)
        {
            string selectList = string.Empty;
            if (object.Equals(eventTag, null))
            {
                return null;
            }

            // IsVersion10Pt2OrHigher returns true, so the query including HierachicalNameQuery is
            // the one built.
            if (IsVersion10Pt2OrHigher)
            {
                selectList = "SELECT Tag.TagName, " + HierachicalNameQuery + ", Tag.Description " +
                            "FROM Tag, SnapshotTag " +
                            "WHERE EventTagName in (" + aaSqlTools.SingleQuote(eventTag.Name) +
                            ") AND Tag.TagName = SnapshotTag.TagName AND Tag.TagType = " + tagType.ToString();
            }
            else
            {
                selectList = "SELECT Tag.TagName, Tag.Description " +
                            "FROM Tag, SnapshotTag " +
                            "WHERE EventTagName in (" + aaSqlTools.SingleQuote(eventTag.Name) +
                            ") AND Tag.TagName = SnapshotTag.TagName AND Tag.TagType = " + tagType.ToString();
            }

            return CreateDataView(selectList);
        }


        /// <summary>
        /// Returns the computers that have one or more io servers on them.
        /// </summary>
        public DataView GetIOServerComputers()
        {
            // m_databaseName prefixes the table as database..table, by default the
            // aaServerConstants.Runtime database.
            return CreateDataView("SELECT DISTINCT ComputerName FROM " + m_databaseName + "..IOServer");
        }


        /// <summary>
        /// Returns the computers that have one or more storage nodes on them.
        /// </summary>
        public DataView GetStorageNodeComputers()
        {
            return CreateDataView("SELECT DISTINCT ComputerName FROM " + m_databaseName + "..StorageNode");
        }


        public void RefreshServerTime()
        {
            // Runs only while logged on and under the connection lock; the refresh records the
            // local UTC clock, and any exception is swallowed.
            lock (m_connectionLock)
            {
                if (this.LoggedOn == true)
                {
                    try
                    {
                        this.GetServerTimeFromServer();
                    }
                    catch (Exception)
                    {
                        // Squelch
                    }
                }
            }
        }

        /// <summary>
        /// Counts tags of different types in the server or in a specified list.
        /// </summary>
        /// <param name="tags">(Optional) the list to search for matching tag types. If not specified or null, the function searches the server itself</param>
        /// <returns>An array of counts of tag types, where the element with index aaTagType.Total (0) is the total count, aaTagType.Analog (1) is the count of analogs, etc (see aaTagType for values).</returns>
        public int[] CountTags(ICollection tags)
        {
            // Eight slots indexed by aaTagType values; any slot not filled below stays zero.
            int[] counts = new int[8];
            StringBuilder terms = new StringBuilder();
            if (null != tags)
            {
                // An empty, non-null collection returns all zeros at once; a null collection means
                // counting over the whole server with no WHERE clause.
                if (0 == tags.Count)
                {
                    Array.Clear(counts, 0, 6);
                    return counts;
                }

                // Each name is quoted by aaSqlTools.SingleQuote and joined with commas into the IN
                // list.
                foreach (string name in tags)
                {
                    if (0 < terms.Length)
                    {
                        terms.Append(',');
                    }
                    terms.Append(aaSqlTools.SingleQuote(name));
                }
            }

            // CreateDataView has no SQL to run here and returns an empty view; the counts then
            // stay zero.
            DataView view = CreateDataView("SELECT Total=COUNT(*), " +
                            "Analogs=COUNT(CASE TagType WHEN " + ((int)aaTagType.Analog).ToString() + " THEN 1 ELSE NULL END), " +
                            "Discretes=COUNT(CASE TagType WHEN " + ((int)aaTagType.Discrete).ToString() + " THEN 1 ELSE NULL END), " +
                            "Strings=COUNT(CASE TagType WHEN " + ((int)aaTagType.String).ToString() + " THEN 1 ELSE NULL END), " +
                            "Events=COUNT(CASE TagType WHEN " + ((int)aaTagType.Event).ToString() + " THEN 1 ELSE NULL END), " +
                            "AnalogSummary=COUNT(CASE TagType WHEN " + ((int)aaTagType.AnalogSummary).ToString() + " THEN 1 ELSE NULL END) " +
                            "FROM Tag" + ((0 < terms.Length) ? (" WHERE TagName IN (" + terms + ")") : string.Empty));
            // With no rows the zeroed array comes back unchanged; when a row exists the Snapshot
            // slot is still set to 0.
            if (0 == view.Count)
            {
                return counts;
            }
            DataRowView results = view[0];
            counts[(int)aaTagType.Total] = (int)results["Total"];
            counts[(int)aaTagType.Analog] = (int)results["Analogs"];
            counts[(int)aaTagType.Discrete] = (int)results["Discretes"];
            counts[(int)aaTagType.String] = (int)results["Strings"];
            counts[(int)aaTagType.Snapshot] = 0;
            counts[(int)aaTagType.Event] = (int)results["Events"];
            counts[(int)aaTagType.AnalogSummary] = (int)results["AnalogSummary"];

            return counts;
        }


        /// <summary>
        /// Determines whether the tag has analog summary data representing all the time specified.
        /// </summary>
        public bool SummaryDataAvailable(DateTime startTime, DateTime endTime, string tagName, int summaryFrequency)
        {
            // A null or empty tag name returns false without building a query.
            if (string.IsNullOrEmpty(tagName))
            {
                return false;
            }

            //Build queries needed to determint if all the timezones have sufficient Summary data
            StringBuilder query = new StringBuilder();
            ArrayList rangesArray = null;

            StringBuilder tagNameBuilder = new StringBuilder();
            tagNameBuilder.Append("'").Append(tagName).Append("'");

            // Splits the period into time-zone ranges; each range adds one SELECT TOP 1 for its
            // start and end, and the SELECTs are joined with UNION.
            BuildTimeRanges(ref rangesArray, startTime, endTime);
            foreach (aaTimeZoneRange range in rangesArray)
            {
                if (query.Length > 0)
                {
                    query.Append(" UNION ");
                }

                query.Append("SELECT TOP ")
                .Append(1)
                .Append(" ")
                .Append(aaSqlTools.UtcDateTimeColumn(range.Offset, "DateTime", "SummaryDate"))
                .Append(", ")
                .Append("stl.TagName, ")
                .Append("Value")
                .Append(" FROM SummaryData sd ")
                .Append("JOIN SummaryHistory sh ON sd.LogKey=sh.LogKey ")
                .Append("JOIN SummaryOperation so ")
                .Append("ON sh.OperationKey=so.OperationKey ")
                .Append("JOIN SummaryTagList stl ")
                .Append("ON sd.SumVarKey=stl.SumVarKey ")
                .Append("WHERE SumDateCalcType='AVG' ")
                .Append("AND Frequency='Periodic' ")
                .Append("AND SourceType='DYN' ")
                .Append("AND SumDateDuration=")
                .Append(summaryFrequency)
                .Append(" AND stl.TagName IN (")
                .Append(tagNameBuilder)
                .Append(") AND SummaryDate>='")
                .Append(aaSqlTools.DateTimeToString(range.Start))
                .Append("' AND SummaryDate<'")
                .Append(aaSqlTools.DateTimeToString(range.End))
                .Append('\'');
            }

            // No ranges means nothing to ask, so false.
            if (query.Length == 0)
            {
                return false;
            }
            // Any returned row counts as summary data being available.
            DataView results = CreateDataView(query.ToString());

            if (results != null && results.Count > 0)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Tests the current connection; always succeeds for the HTTP server.
        /// </summary>
        /// <returns>An empty (not null) string.</returns>
        public string TestDatabase()
        {
            return string.Empty;
        }


        /// <summary>
        /// Cursors are not supported by the HTTP server; returns an empty cursor name.
        /// </summary>
        public string CreateCursorNoLock(string sqlQuery)
        {
            return "";
        }


        /// <summary>
        /// Opens (executes) the named cursor, without locking the thread.
        /// </summary>
        public void OpenCursorNoLock(string cursorName)
        {
        }

        /// <summary>
        /// Closes the named cursor.
        /// </summary>
        public void CloseCursor(string cursorName)
        {
        }

        /// <summary>
        /// Removes the named cursor.
        /// </summary>
        public void DeallocateCursor(string cursorName)
        {
        }


        /// <summary>
        /// Reads the first cell of the first row as an int, so the view must hold at least one row.
        /// </summary>
        public int ExecuteSingleIntValueCommandNoLock(string commandText)
        {
            DataView results = CreateDataViewNoLock(commandText);

            return (int)results[0][0];
        }

        /// <summary>
        /// Fills timeRanges only when the caller passes null, so a list already prepared is kept;
        /// with a zone the zone splits the period, otherwise one range at UTCOffset, which is 0,
        /// covers it.
        /// </summary>
        public void BuildTimeRanges(ref ArrayList timeRanges, DateTime startTime, DateTime endTime)
        {
            if (timeRanges == null)
            {
                aaTimeZone timeZone = TimeZone;
                if (timeZone != null)
                {
                    timeRanges = timeZone.ConvertToRanges(startTime, endTime);
                }
                else
                {
                    timeRanges = new ArrayList();
                    timeRanges.Add(
                        new aaTimeZoneRange(UTCOffset, startTime, endTime));
                }
            }
        }

        [PermissionSet(SecurityAction.Demand, Name = "Execution")]
        public DataView CreateDataViewNoLock(string commandText)
        {
            return new DataView();
        }

        /// <summary>
        /// Runs the expression queries passed in the parameters against the REST proxy.
        /// Always returns an empty DataView.
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        [PermissionSet(SecurityAction.Demand, Name = "Execution")]
        public DataView CreateDataViewForWorkerOnConnection2(string commandText, List<SqlParameter> param = null)
        {
            // Only a parameter named exactly @expression causes a request: its value is
            // URL-escaped into the Expression option and sent for a short window ending now, and
            // the reply is not kept.
            if (param != null)
            {
                foreach (SqlParameter par in param)
                {
                    if(par.ParameterName.Equals("@expression"))
                    {                        
                        DataServiceQuery<ProcessValue> query = GetRestProxy().ProcessValues;
                        // Ticks are 100 ns each, so subtracting 60,000 ticks moves back 6 ms; the
                        // window is the last 6 milliseconds of local time, labelled as UTC by
                        // GetWebDateTime.
                        string startTimeWeb = GetWebDateTime(new DateTime(DateTime.Now.Ticks - 60000));
                        string endTimeWeb = GetWebDateTime(new DateTime(DateTime.Now.Ticks));
                        query.AddQueryOption("$filter", string.Format("DateTime ge {0} and DateTime le {1}", startTimeWeb, endTimeWeb))
                        .AddQueryOption("Expression", Uri.EscapeDataString(par.Value.ToString()))
                        .Execute();
                    }
                }
            }
            return new DataView();
        }

        /// <summary>
        /// Returns the ConnectionLock details.
        /// </summary>
        public object ConnectionLock
        {
            get
            {
                return m_connectionLock;
            }
        }

        /// <summary>
        /// Allows execution of a simple stored procedure or SQL text command in the concrete class.
        /// </summary>
        /// <param name="commandText">the command to execute</param>
        /// <returns>the number of rows affected</returns>
        public int ExecuteNonQuery(string commandText)
        {
            lock (m_connectionLock)
            {
                return ExecuteNonQueryNoLock(commandText);
            }
        }

        /// <summary>
        /// Path to start when in restricted mode
        /// </summary>
        public string RestrictedPath
        {
            get
            {
                return m_StartPathWhenRestricted;
            }

            set
            {
                // Empty strings are ignored, but null is not equal to string.Empty and is stored.
                if (!(value == string.Empty))
                {
                    m_StartPathWhenRestricted = value;
                }
            }
        }

        public bool RestrictedMode
        {
            get
            {
                return m_bRestrictedMode;
            }

            set
            {
                m_bRestrictedMode = value;
            }
        }
        public bool RestrGroupFound
        {
            get
            {
                return m_bGroupFound;
            }

            set
            {
                m_bGroupFound = value;
            }
        }
 
        /// <summary>
        /// Triggers notification of this server to all registered aaServers interfaces/COM Connection Points.
        /// </summary>
        public void TriggerStateNotification()
        {
            // Reports the current state with an empty message; without a parent list nothing
            // happens.
            m_serverList?.ReportServerStateChange(this, m_state, DateTime.Now, string.Empty);
        }

        /// <summary>
        /// Sets the server list for the current aaServer.
        /// </summary>
        public void SetServerList(IServersInterface serverList)
        {
            // The argument must be the concrete aaServers type, otherwise the cast throws
            // InvalidCastException.
            m_serverList = (aaServers)serverList;
        }

        /// <summary>
        /// Creates the xml equivalent of the current aaServer.
        /// </summary>
        /// <param name="doc">the document to add nodes to.</param>
        /// <param name="element">the element to add nodes/text/attributes to.</param>
        public void CreateXml(System.Xml.XmlDocument doc, System.Xml.XmlElement element)
        {
            aaXmlTools ellelixHistorian = new aaXmlTools(doc, element);


            // Writes the attributes that the XML constructor reads back, with the same names and
            // the same 0 to 3 server type numbers.
            ellelixHistorian.AddNewAttribute("NAME", this.m_name);

            // The partner child and PERSIST_PRIMARY are written only when a partner exists, so a
            // reload without a partner sets m_bIsPrimaryPersist to false.
            if (!string.IsNullOrEmpty(this.m_PartnerForPrimayServer))
            {
                Logger.LogTrace("Saving Partner :" + m_PartnerForPrimayServer + " to Primary : " + this.m_name);
                ellelixHistorian.AddChild("partner").SetAttribute("NAME", m_PartnerForPrimayServer);
                ellelixHistorian.AddNewAttribute("PERSIST_PRIMARY", m_bIsPrimaryPersist ? "TRUE" : "FALSE");
            }

            // Starts at 1, so a type outside the switch is saved as HTTPS, matching the
            // constructor's fallback.
            int iServerType = 1;
            switch (this.m_ServerType)
            {
                case aaServerType.ServerTypeInprocInstance:
                    iServerType = 0;
                    break;

                case aaServerType.ServerTypeHTTPS:
                    iServerType = 1;
                    break;

                case aaServerType.ServerTypeLTS:
                    iServerType = 2;
                    break;

                case aaServerType.ServerTypeSOFE:
                    iServerType = 3;
                    break;
            }
            ellelixHistorian.AddNewAttribute("SERVER_TYPE", iServerType); 
            // SOFE entries save only the UNC path, mirroring the early return in the XML
            // constructor.
            if(iServerType == (int)aaServerType.ServerTypeSOFE)
            {
                ellelixHistorian.AddNewAttribute("UNC_PATH", m_UNCPath);
                return;
            }
        
            ellelixHistorian.AddNewAttribute("TRUSTED_CONNECTION", m_trustedConnection);
            ellelixHistorian.AddNewAttribute("LOGIN_ID", m_username);
            ellelixHistorian.AddNewAttribute("RETAIN_PASSWORD", m_retainPassword);
            ellelixHistorian.AddNewAttribute("AIM_SSO", this.AIMSSOEnabled);
            ellelixHistorian.AddNewAttribute("MANAGED_CONNECTION", this.m_isManagedConnection);

            // The password is saved only when RetainPassword is true; otherwise a reload gets the
            // null default.
            if (m_retainPassword)
            {
                ellelixHistorian.AddNewPasswordAttribute("PASSWORD", m_password, true);
            }

            ellelixHistorian.AddNewAttribute("CONNECTION_TIMEOUT", m_connectionTimeout);
            ellelixHistorian.AddNewAttribute("QUERY_TIMEOUT", m_queryTimeout);

            //Http/domain support
            ellelixHistorian.AddNewAttribute("DOMAIN", m_domain);
            // USE_HTTP is written as true, matching the UseHttp getter.
            ellelixHistorian.AddNewAttribute("USE_HTTP", true);
            ellelixHistorian.AddNewAttribute("VIRTUAL_DIRECTORY_NAME", m_virtualDirectoryName);
            ellelixHistorian.AddNewAttribute("BASEURLADDRESS", m_baseAddress);
        }

        public int TokenDurationInDays { get; set; }
        public  bool IsVersion20Major1MinorOrHigher
        {
            get
            {
                // With SystemVersion fixed at 23,1,0,0, this check and the two below all return
                // true.
                return (ServerVersion.Major >= 20 || ServerVersion.Minor >= 1);

            }
        }
        public  bool IsVersion231OrHigher
        {
            get
            {
                return (ServerVersion.Major >= 23 && ServerVersion.Minor >= 1);

            }
        }

        public  bool IsVersion23OrHigher
        {
            get
                {
                
                return (ServerVersion.Major >= 23);
                
             }
        }

        public DataView GetTag(String tagName)
        {
            // The name goes through EncodeKeyValue before it is compared with FQN, and each
            // matching tag becomes one row. A 503 marks the server LoggedOff; other query errors
            // are logged and give an empty view.
            using (DataTable tags = CreateTagTable())
            {
                try
                {
                    var singleTagResponse = GetRestProxy().Tags.Where(t => t.FQN == EncodeKeyValue(tagName));
                    foreach (var tag in singleTagResponse)
                    {

#pragma warning disable S4143
                        PopulateTagRow(tags, tag, m_baseAddress);
#pragma warning restore S4143

                    }
                }
                catch (DataServiceQueryException ex)
                {
                    Logger.LogError(string.Format($"HttpServer:GetTag, REST API '{ex.Response.Query.RequestUri}' is failed. {ex.Message}"));
                    if (ex.Response.StatusCode == 503)
                    {
                        SetState(aaServerState.LoggedOff, ex.Message);
                    }
                }

                return tags.DefaultView;
            }
        }

        public DataView GetTagsDetails(List<string> tagNames)
        {
            using (DataTable tags = CreateTagTable())
            {
                try
                {
                    // Each tag is asked for by its FQN, as GetTag does, in the order of the list.
                    var proxy = GetRestProxy();
                    // SelectMany issues one query per name when the loop enumerates it, so N names
                    // mean N requests; a failing request ends the loop and keeps the rows already
                    // added.
                    IEnumerable<Tag> filteredTag = tagNames.SelectMany(tagName => proxy.Tags.Where(t => t.FQN == EncodeKeyValue(tagName)));
                    foreach (var tag in filteredTag)
                    {

#pragma warning disable S4143
                        PopulateTagRow(tags, tag, m_baseAddress);
#pragma warning restore S4143

                    }
                }
                catch (DataServiceQueryException ex)
                {
                    Logger.LogError(string.Format($"HttpServer:GetTag, REST API '{ex.Response.Query.RequestUri}' is failed. {ex.Message}"));
                    if (ex.Response.StatusCode == 503)
                    {
                        SetState(aaServerState.LoggedOff, ex.Message);
                    }
                }

                return tags.DefaultView;
            }
        }

        /// <summary>
        /// Get a DataView of all the tags from the specified group, using the specified filter.
        /// </summary>
        /// <param name="group">The group to populate tags from.</param>
        /// <param name="filter">A filter used to filter the tags.</param>
        /// <returns>A data view of all of the properties of all the tags in the specified group.</returns>
        public DataView GetTags(IGroup group, aaFilter filter, string token = null)
        {
            // With a token, the continuation URI from NextODataToken is fetched as it is, and
            // group and filter are not used; without one a fresh query is built from them. Each
            // successful call overwrites NextODataToken; a query error leaves it unchanged.
            var context = GetRestProxy();
            DataTable table = CreateTagTable();
            QueryOperationResponse<Tag> tagsResponse = null;
            try
            {
                if (token != null)
                {
                    tagsResponse = context.Execute<Tag>(new Uri(token)) as QueryOperationResponse<Tag>;

                }
                else
                {
                    IQueryable<Tag> tags = context.Tags;
                    tags = ApplyTagFilter(group, filter, tags, context);
                    // Descending adds an explicit FQN sort; for any other direction no sort option
                    // is added.
                    if (filter.Direction == aaSortDirection.Descending)
                    {
                        tags = tags.OrderByDescending(t => t.FQN);
                    }
                    // ApplyTagFilter returns IQueryable, so the query is cast back to
                    // DataServiceQuery before Execute sends the built options.
                    tagsResponse = (tags as DataServiceQuery)?.Execute() as QueryOperationResponse<Tag>;
                }


                foreach (var tag in tagsResponse)
                {
                    PopulateTagRow(table, tag, m_baseAddress);
                }
                this.NextODataToken = tagsResponse.GetContinuation()?.ToString();
                Logger.LogTrace($"HttpServer:GetTags, REST API '{tagsResponse.Query.RequestUri}' is executed.");
            }
            catch (DataServiceQueryException ex)
            {
                Logger.LogWarning(string.Format(
                    $"HttpServer:GetTags, REST API '{ex.Response.Query.RequestUri}' is failed. {ex.Message}," +
                    $"Tags not available for this node"));
                if (ex.Response.StatusCode == 503)
                {
                    SetState(aaServerState.LoggedOff, ex.Message);
                }
            }

            return table.DefaultView;
        }

        /// <summary>
        /// Returns the first cell as a string, or an empty string when the view has no rows.
        /// </summary>
        internal string ExecuteSingleStringValueCommand(string commandText)
        {
            lock (m_connectionLock)
            {
                DataView results = CreateDataViewNoLock(commandText);

                if (results.Count > 0)
                {
                    return (string)results[0][0];
                }
                return string.Empty;
            }
        }

        internal string ExecuteSingleStringValueCommand(string commandText, bool ignoreZeroRowCountException)
        {
            lock (m_connectionLock)
            {
                DataView results = CreateDataViewNoLock(commandText, ignoreZeroRowCountException);

                if (results != null && ((results.Count > 0)))
                {
                    return (string)results[0][0];
                }
                return string.Empty;
            }
        }

        internal int ExecuteSingleIntValueCommand(string commandText)
        {
            lock (m_connectionLock)
            {
                return ExecuteSingleIntValueCommandNoLock(commandText);
            }

        }

        /// <summary>
        /// Adds the on-premise groups below groupID, or the top level for null; off premise
        /// GetNameSpaceGroups returns null and nothing is added.
        /// </summary>
        internal void AppendGroups(List<IGroup> groups,string groupID = null)
        {
            List<aaHttpGroup> namespaceGroups = GetNameSpaceGroups(groupID);
            if (namespaceGroups != null)
            {
                groups.AddRange(namespaceGroups);
            }
        }

        #region Private methods

        /// <summary>
        /// Read HTTP reconnection interval 
        /// </summary>
        /// <returns>Reconnection interval specified in secs</returns>
        private static int ReadReconnectIntervalFromWinIni()
        {
            // Reads RECONNECTION_INTERVAL_SECS from the HistClient profile section through
            // NativeMethods.GetProfileString, with 120 as the default. The 6-character buffer
            // holds at most 5 characters plus the terminator, so 123456 arrives as 12345. A value
            // parsed as 1 to 9999 is used, so 30 gives 30, while 0, 12345 or abc end at the 120
            // fallback.
            const string HistKey = "HistClient";
            const string RECONNECTION_INTERVAL_SECS = "RECONNECTION_INTERVAL_SECS";
            StringBuilder intervalBuffer = new StringBuilder(6);
            uint retVal = NativeMethods.GetProfileString(HistKey, RECONNECTION_INTERVAL_SECS, "120",
                                       intervalBuffer, (uint)intervalBuffer.Capacity);
            //Failure or Concluded Client is 5.0 or pre-Win2K
            if (retVal >= 1)
            {
               int reconnectionInterval;
                string reconnectionIntervalStr = intervalBuffer.ToString();

                if (Int32.TryParse(reconnectionIntervalStr, out reconnectionInterval))
                {
                    //Imagine a client accidently setting value to 9999999999.9999. Our int.Parse
                    //would have passed but result would be wrong. So lets validate for bounds
                    //as well..
                    if (reconnectionInterval >= 1 && reconnectionInterval <= 9999)
                    {
                        Logger.LogTrace(string.Format(CultureInfo.CurrentCulture, "{0} value is set to {1} seconds", RECONNECTION_INTERVAL_SECS, reconnectionInterval));
                        return reconnectionInterval;
                    }

                }
                else
                {
                    Logger.LogWarning(string.Format(CultureInfo.CurrentCulture, "{0} value specified is {1}. It could not be read due to format error", RECONNECTION_INTERVAL_SECS, reconnectionIntervalStr));
                }
            }

            Logger.LogTrace(string.Format(CultureInfo.CurrentCulture, "{0} value is defaulting to {1} seconds", RECONNECTION_INTERVAL_SECS, 120/*HttpSvrReconnectIntervalinSecs*/));
            return 120;
        

        }

        /// <summary>
        /// Uses the server time zone when one was found; otherwise it adds UTCOffset minutes, which
        /// is 0, so the time stays as given.
        /// </summary>
        private DateTime FromUTC(DateTime utc)
        {
            aaTimeZone timeZone = this.TimeZone;
            if (timeZone != null)
            {
                return timeZone.FromUtc(utc);
            }

            return utc.AddMinutes(UTCOffset);
        }


        /// <summary>
        /// m_state is set before the notification, so listeners that read State see the new value;
        /// without a parent list only the field changes.
        /// </summary>
        private void SetState(aaServerState state, string message)
        {
            m_state = state;
            if (m_serverList != null)
            {
                m_serverList.ReportServerStateChange(this, state, DateTime.Now, message);
            }
        }

        [PermissionSet(SecurityAction.Demand, Name = "Execution")]
        private DataView GetDataWithNoLock(string commandText)
        {
            // Requires an open m_connection; otherwise it throws with the command text in the
            // message.
            if ((m_connection == null) || (ConnectionState.Open != m_connection.State))
            {
                throw new ApplicationException(s_localizer.Format("aaServer_ServerMustBeLoggedOnFirst", commandText));
            }

            using (SqlDataAdapter adapter = new SqlDataAdapter(commandText, m_connection))
            {
                // The assertion lets the fill run with SqlClient permission without demanding it
                // from every caller; RevertAssert in the finally block undoes it on every exit.
                permSetUnrestriced.Assert();
                try
                {
                    // Rows keep their Added state because changes are not accepted during the
                    // fill; the command timeout is QueryTimeout seconds.
                    adapter.AcceptChangesDuringFill = false;
                    adapter.SelectCommand.CommandTimeout = QueryTimeout;

                    DataTable table = new DataTable();

                    //Each row added to the DataTable results in a row added (in rather recursion as well)
                    //to the Visible datatable in ToleratedColumnsControl's Columns Datacolleciton which is a collection of CheckboxListBoxItem
                    //and also a row added to the DataView in our bindingcollections.
                    //So we do a Bulk start call here so that we can minimize rewiring when datatable has a huge number of adds.
                    table.BeginLoadData();     
                    adapter.Fill(table);                    
                    table.EndLoadData();
                    return table.DefaultView;
                }
                catch (Exception exc)
                {
                    Logger.LogWarning("CreateDataViewNoLock: Exception occurred while creating dataview for command = " + commandText + "/n Error = " + exc);
                    
                    // The closed-connection check runs on a pool thread so the caller gets the
                    // exception at once; that check may log off and arm reconnection.
                    Task.Factory.StartNew(() =>
                    {
                        CheckForClosed();
                    });
                    throw exc;
                }
                finally
                {
                    System.Security.CodeAccessPermission.RevertAssert();
                }
            }
        }

        /// <summary>
        ///Create and return a data view without locking the thread (unsafe locking).
        /// </summary>
        /// <param name="commandText">the SQL query.</param>
        /// <returns>The specified DataView.</returns>
        [PermissionSet(SecurityAction.Demand, Name = "Execution")]
        private DataView CreateDataViewNoLock(string commandText, bool ignoreZeroRowCountException)
        {
            return new DataView();
        }


        /// <summary>
        /// Allows execution of a simple stored procedure or SQL text command in the concrete class.
        /// </summary>
        /// <param name="commandText">the command to execute</param>
        /// <returns>the number of rows affected</returns>
        [PermissionSet(SecurityAction.Demand, Name = "Execution")]
        internal int ExecuteNonQueryNoLock(string commandText)
        {
            int rowsAffected = 0;

            permSetUnrestriced.Assert();
            try
            {
                rowsAffected=0;
            }
            catch (Exception exception)
            {
                CheckForClosed();
                throw exception;
            }
            finally
            {
                System.Security.CodeAccessPermission.RevertAssert();
            }

            return rowsAffected;
        }

        /// <summary>
        /// Acts only while the state says logged on but the connection is not open. LogOff disposes
        /// any reconnect timer, AutoConnect is then set back because LogOffCommon cleared it, and a
        /// new timer is started; enabling before LogOff would have the timer disposed at once.
        /// </summary>
        private void CheckForClosed()
        {
            if ((LoggedOn == true) && (ConnectionState.Open != m_connection.State))
            {
                string serverName = this.Name;

                if (m_bIsDualEnabled == true)
                {
                    serverName = m_connectedServer;
                }
                Logger.LogInfo("Logging off " + serverName + " because connection closed");
                this.LogOff();
                AutoConnect = true;
                EnableServerReconnection();
            }
        }

        /// <summary>
        /// Same sequence as CheckForClosed, but triggered by the worker connection not being open.
        /// </summary>
        private void CheckForWorkerConnection()
        {
            if ((LoggedOn == true) && (ConnectionState.Open != m_workerConnection.State))
            {
                string serverName = this.Name;

                if (m_bIsDualEnabled == true)
                {
                    serverName = m_connectedServer;
                }

                Logger.LogInfo("Logging off " + serverName + " because connection closed");
                this.LogOff();
                AutoConnect = true;
                EnableServerReconnection();
            }
        }


        /// <summary>
        /// Called when the connection reports an error.
        /// </summary>
        private void EnableServerReconnection()
        {
            // Creates at most one timer; a second call while one exists only logs. The due time is
            // m_reconnectInterval times 1000, so 120 seconds gives 120000 ms, and period 0 makes
            // it fire once until AttemptReconnection re-arms it.
            lock (m_reconnectLock)
            {
                string serverName = this.Name;
                if (m_bIsDualEnabled == true)
                {
                    serverName = m_connectedServer;
                }

                if (m_reconnectTimer == null)
                {
                    TimerCallback timerCallback = new TimerCallback(AttemptReconnection);
                    m_reconnectTimer = new System.Threading.Timer(timerCallback, null, m_reconnectInterval * 1000, 0);
                    Logger.LogInfo("Connection to Server " + serverName + " is lost. Reconnections will be attempted every " + m_reconnectInterval.ToString() + " seconds.");
                }
                else
                {
                    Logger.LogTrace("Connection to Server " + serverName + " is lost. But there is already a reconnect logic in place.");
                }
            }

        }


        /// <summary>
        /// Called by reconnect timer.
        /// </summary>
        private void AttemptReconnection(object data)
        {
            // In dual mode it logs which side was lost and sets m_bIsSwitched accordingly; past
            // three retries it logs that both connections are lost, yet the logon attempt below
            // still runs.
            if ((this.m_bIsDualEnabled == true) &&
                (!string.IsNullOrEmpty(m_PartnerForConnectedServer)))
            {
                // In case of dual we should attempt a connection to the "Partner" if primary is not available, and vice versa.
                if (!string.Equals(this.Name, m_PartnerForConnectedServer))
                {
                    Logger.LogInfo(s_localizer.Format("aaPrimaryConnectionLost", this.Name, m_PartnerForConnectedServer));

                    m_bIsSwitched = true;
                }
                else
                {
                    Logger.LogInfo(s_localizer.Format("aaPartnerConnectionLost", this.Name, m_PartnerForPrimayServer));
                    m_bIsSwitched = false;
                }

                m_iNumberOfRetries++;
                if (m_iNumberOfRetries > 3)
                {
                    Logger.LogInfo(s_localizer.Format("aaBothConnectionsLost"));
                }
            }
            else
            {
                string sMachineName = string.Empty; 
                try
                {
                    sMachineName = this.ServerName;
                }
                catch
                {
                    // squelch.
                }
                Logger.LogInfo("Connection to Server '" + sMachineName + "' was lost. Attempting reconnection.");
            }

            // QuickLogon reaches the private LogOn, whose success path calls DisableReconnection
            // and disposes this timer; after a failure the timer, if it still exists, is re-armed
            // for another interval.
            bool connected = this.QuickLogon();

            if (connected == false)
            {
                lock (m_reconnectLock)
                {
                    if (m_reconnectTimer != null)
                    {
                        m_reconnectTimer.Change(m_reconnectInterval * 1000, 0);
                    }
                }
            }
            else
            {
                Logger.LogTrace("Connection to Server " + this.MachineName + " succeeded. Attempt to connect will stop.");

            }
        }

        private string GetSystemParameter(string name)
        {
            return string.Empty;
        }

        /// <summary>
        /// Get the server time and record it along with the server tick count
        /// </summary>
        private void GetServerTimeFromServer()
        {
            DateTime now = DateTime.UtcNow;

            m_tickCountOfLastServerTime = System.Environment.TickCount;
            m_latestServerTime = now;
        }


        /// <summary>
        /// Returns 0 when the parent list reports the notification handled, 1 when it does not, and
        /// -1 without a parent list; the handler may replace data through ref.
        /// </summary>
        private int NotifyUser(aaUserNotification notification, string message, ref object data)
        {
            if (m_serverList != null)
            {
                return ((m_serverList.NotifyUser(this, notification, message, ref data) == true) ? 0 : 1);
            }
            return -1;
        }

        #endregion

        #region Component Registration/Unregistration

        /// <summary>
        /// Registers a component for use by the In Proc Server.
        /// </summary>
        /// <param name="t">Specfies the type of component to register.</param>
        [ComRegisterFunction()]
        private static void ComRegister(Type t)
        {
            // Called during COM registration of the assembly; the work is delegated to
            // aaCOMInterop.
            aaCOMInterop.ComRegister(t, false);
        }

        /// <summary>
        /// Unregisters a component from use by the In Proc Server.
        /// </summary>			
        /// <param name="t">Specfies the type of component to unregister.</param>
        [ComUnregisterFunction()]
        private static void ComUnregister(Type t)
        {
            // Called during COM unregistration; the work is delegated to aaCOMInterop.
            aaCOMInterop.ComUnregister(t);
        }


        #endregion

        #region Proxy caller methods

        /// <summary>
        /// Method to return the REST Proxy (v2) instance. Should be used to enable intellisense support
        /// of the datafunctions in NCH
        /// </summary>
        /// <returns></returns>
        private Container GetRestProxy()
        {
            //Invoke it with the On Prem server/Portal URL. coming with proxy extension Views.
            aaNCHRestClient.v2.Default.Container restProxy = new Container(new Uri(RestProxyURL));         
            // A new container is built on every call from RestProxyURL, which must be set already.
            // The culture is captured here, so requests from this container send it as
            // Accept-Language even if the thread culture changes later.
            string lang = System.Threading.Thread.CurrentThread.CurrentCulture.ToString();

            // On premise without SSO, Windows Negotiate with the process's default credentials is
            // registered for the proxy URL; in every other case the handler adds the bearer token,
            // read when each request is sent, plus fixed User-Agent and client-name headers.
            if (isOnPrem && !AIMSSOEnabled)
            {
                CredentialCache credentialsCache = new CredentialCache();
                credentialsCache.Add(new Uri(RestProxyURL), "Negotiate", CredentialCache.DefaultNetworkCredentials);
                restProxy.Credentials = credentialsCache;
                restProxy.SendingRequest2 += (s, e) =>
                {
                    e.RequestMessage.SetHeader("Accept-Language", lang ?? "");
                };
            }
            else
            {
                restProxy.SendingRequest2 += (s, e) =>
                {
                    e.RequestMessage.SetHeader("Authorization", "Bearer " + this.LoggedOnToken);
                    e.RequestMessage.SetHeader("User-Agent", "Mozilla/5.0 (Windows NT 6.1) Trend/742.175.0.0");
                    e.RequestMessage.SetHeader("x-WWO-ClientName", "Historian Client");
                    e.RequestMessage.SetHeader("Accept-Language", lang ?? "");
                };
            }

            return restProxy;
        }

        private DataView TagsToDataView(IEnumerable<Tag> tags)
        {
            DataTable table = new DataTable();
            return table.DefaultView;
        }

        /// <summary>
        /// Builds one base query with the retrieval mode, resolution or deadband and history
        /// version, then runs a filtered query per tag and follows continuation links until none
        /// remain. Any exception is logged and the rows gathered so far are returned, sorted by
        /// time.
        /// </summary>
        private DataTable GetCloudProcessData(aaRetrievalOptions options, ArrayList tags, DateTime startTime, DateTime endTime)
        {
            DataTable table = new DataTable();
            // AddProcessDataToTable fills aaQD, aaIQ and aaS with 0, and aaQ with the OPC quality
            // from the service.
            table.Columns.Add("aaT", Type.GetType("System.DateTime"));
            table.Columns.Add("aaN", Type.GetType("System.String"));
            table.Columns.Add("aaDV", Type.GetType("System.Double"));
            table.Columns.Add("aaSV", Type.GetType("System.String"));
            table.Columns.Add("aaQ", Type.GetType("System.Int32"));
            table.Columns.Add("aaQD", Type.GetType("System.Int32"));
            table.Columns.Add("aaIQ", Type.GetType("System.Int32"));
            table.Columns.Add("aaS", Type.GetType("System.Int32"));
            table.Columns.Add("aaUnit", Type.GetType("System.String"));

            try
            {

                // Start and end keep their clock readings but are treated as UTC, both for the
                // resolution span and for the filter text.
                DateTimeOffset start = AsUtcDateTimeOffset(startTime);
                DateTimeOffset end = AsUtcDateTimeOffset(endTime);

                string startTimeWeb = GetWebDateTime(startTime);
                string endTimeWeb = GetWebDateTime(endTime);

                DataServiceQuery<ProcessValue> query = GetRestProxy().ProcessValues;
                query = query.AddQueryOption("RetrievalMode", options.RetrievalMode.ToString());

                switch (options.RetrievalMode)
                {

                    case aaRetrievalMode.Cyclic:
                    case aaRetrievalMode.Trend:
                    case aaRetrievalMode.Average:
                    case aaRetrievalMode.Minimum:
                    case aaRetrievalMode.Maximum:
                    case aaRetrievalMode.PlotAll:
                    case aaRetrievalMode.Range:
                    case aaRetrievalMode.Integral:
                    case aaRetrievalMode.BestFit:
                    case aaRetrievalMode.Slope:
                    case aaRetrievalMode.Minutes:
                        {
                            // Resolution is in milliseconds; an explicit Resolution wins,
                            // otherwise it is derived from CycleCount, or MovingAvgRowCount when
                            // moving averages are on. Example: one hour with a count of 61 gives
                            // 3,600,000 / 60 = 60,000 ms; a count of 1 or less gives the span plus
                            // 1 ms. With neither set no Resolution is sent.
                            if (options.Resolution != 0 || options.CycleCount != 0)
                            {
                                double res = options.Resolution;
                                if (res == 0)
                                {
                                    TimeSpan span = (end - start);
                                    int count = options.CycleCount;
                                    if (options.MovingAverageValues > 0)
                                    {
                                        count = options.MovingAvgRowCount;
                                    }
                                    if (count > 1)
                                    {
                                        res = (span.TotalMilliseconds) / (count - 1);
                                    }
                                    else
                                    {
                                        res = span.TotalMilliseconds + 1;
                                    }
                                }
                                query = query.AddQueryOption("Resolution", res);
                            }
                        }
                        break;

                    case aaRetrievalMode.Delta:
                        {
                            // A non-zero time deadband is sent alone; otherwise the value deadband
                            // is sent, even when it is zero.
                            if (options.TimeDeadband != 0)
                            {
                                query = query.AddQueryOption("TimeDeadband", options.TimeDeadband);
                            }
                            else
                            {
                                query = query.AddQueryOption("ValueDeadband", options.ValueDeadband);
                            }
                        }
                        break;
                }

                // Migrate to NCH/REST version 2
                query = query.AddQueryOption("Version", options.HistoryVersion.ToString());

                foreach (aaTag tag in tags)
                {
                    // GetUOMFormat gives a unit conversion for mapped tags, an alias clause for
                    // expression tags, or an empty string.
                    string uom = this.GetUOMFormat(options.UomMap, tag);
                    DataServiceQuery<ProcessValue> pquery;

                    // AddQueryOption returns a new query, so each tag starts from the shared base
                    // and $filter does not pile up across tags. Expression tags get no FQN filter;
                    // their expression travels in the Expression option below.
                    if (tag.IsExpression)
                    {
                        pquery = query.AddQueryOption("$filter", string.Format("DateTime ge {0} and DateTime le {1}", startTimeWeb, endTimeWeb));
                    }
                    else
                    {
                        pquery = query.AddQueryOption("$filter", string.Format("FQN eq '{0}' and DateTime ge {1} and DateTime le {2}", Uri.EscapeDataString(tag.Name), startTimeWeb, endTimeWeb));
                    }
                    // A positive RowLimit adds $top to each tag's query.
                    if (options.RowLimit > 0)
                    {
                        pquery = pquery.AddQueryOption("$top", options.RowLimit);
                    }
                    if (!string.IsNullOrEmpty(uom))
                    {
                        if (tag.IsExpression)
                        {
                            pquery = pquery.AddQueryOption("Expression", uom);
                        }
                        else
                        {
                            pquery = pquery.AddQueryOption("wwExpression", uom);
                        }
                    }
                    DataServiceQueryContinuation<ProcessValue> token = null;
                    QueryOperationResponse<ProcessValue> processValues = pquery.Execute() as QueryOperationResponse<ProcessValue>;
                    AddProcessDataToTable(table, processValues, tag.Alias);
                    // Continuation pages run on a new container from GetRestProxy, which carries
                    // the same authentication headers as the first page.
                    while ((token = processValues.GetContinuation()) != null)
                    {
                        processValues = GetRestProxy().Execute(token);
                        AddProcessDataToTable(table, processValues, tag.Alias);
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.LogError(ex.ToString());
            }
           DataView view= table.DefaultView;
            // Sorting on aaT merges the rows of all tags into one ascending time order; ToTable
            // copies the sorted rows into a new table.
            view.Sort = "aaT asc";
            return view.ToTable();
        }

        /// <summary>
        /// A mapped unit takes priority over the expression case. Example: tag T1 mapped to degC
        /// gives UOM([T1],[degC]); an unmapped expression a+b with alias Sum gives (a%2Bb) as
        /// [Sum]; after escaping.
        /// </summary>
        private string GetUOMFormat(Dictionary<String, string> uomMap, aaTag tag, bool isVersion20Major1OrHigher = false)
        {
            string uom = string.Empty;

            if (uomMap.ContainsKey(tag.Name))
            {
                uom = "UOM([" + tag.Name + "],[" + uomMap[tag.Name] + "])";

            }
            else if (tag.IsExpression)
            {
                string encTag = Uri.EscapeDataString(tag.Name);
                string encTagAlias = Uri.EscapeDataString(tag.Alias);
                uom = "(" + encTag + ") as [" + encTagAlias + "];";
            }

            return uom;
        }

        /// <summary>
        /// Quotes and plus signs are replaced first, then the text is URL-encoded twice, so each
        /// percent sign is encoded again. Example: A'B becomes A%27B, then A%2527B, then A%252527B.
        /// A null name throws at the first Replace.
        /// </summary>
        private static string EncodeKeyValue(string keyValue)
        {
            keyValue = keyValue.Replace("\'", "%27");
            keyValue = keyValue.Replace("+", "%2b");//for expressions.Like this one.. /0==6
            // Blank names skip URL encoding and come back after only the two replacements.
            if (keyValue.GetType() == typeof(string) && !String.IsNullOrWhiteSpace(keyValue))
            {
                // Names containing parentheses are also escaped by Uri.EscapeDataString before the
                // double URL encoding.
                if (keyValue.Contains('(') || keyValue.Contains(')'))
                {
                    return HttpUtility.UrlEncode(HttpUtility.UrlEncode(Uri.EscapeDataString(keyValue)));
                }
                else
                {
                    return HttpUtility.UrlEncode(HttpUtility.UrlEncode(keyValue));
                }
            }
            return keyValue;
        }

        /// <summary>
        /// Uses the round-trip format; an Unspecified-kind value has no zone suffix, so Z is
        /// appended, labelling the clock reading as UTC without shifting it, and a Utc-kind value
        /// already ends in Z.
        /// </summary>
        private static string GetWebDateTime(DateTime time)
        {
            string webTime = time.ToString("o");
            if (!webTime.EndsWith("Z"))
            {
                webTime = webTime + "Z";
            }
            return webTime;
        }

        /// <summary>
        /// Each response record becomes one row; aaN is the tag alias when one is set and differs
        /// from the FQN, otherwise the FQN. A missing numeric value becomes DBNull, the text goes
        /// to aaSV and the unit to aaUnit.
        /// </summary>
        private static void AddProcessDataToTable(DataTable table, QueryOperationResponse<ProcessValue> response, string tagAlias)
        {
            foreach (var record in response)
            {

                DataRow dataRow = table.NewRow();
                table.Rows.Add(dataRow);
                dataRow["aaT"] = record.DateTime.UtcDateTime;
                if (!string.IsNullOrEmpty(tagAlias) && tagAlias != record.FQN)
                {
                    dataRow["aaN"] = tagAlias;
                }
                else
                {
                    dataRow["aaN"] = record.FQN;
                }
                dataRow["aaDV"] = (!record.Value.HasValue) ? DBNull.Value : (object)record.Value;
                dataRow["aaSV"] = record.Text;
                dataRow["aaQ"] = record.OpcQuality;
                dataRow["aaQD"] = 0;
                dataRow["aaIQ"] = 0;
                dataRow["aaS"] = 0;
                dataRow["aaUnit"] = record.Unit;
            }
        }

        /// <summary>
        /// Column layout used by GetTag, GetTagsDetails and GetTags; PopulateTagRow writes every
        /// column.
        /// </summary>
        private static DataTable CreateTagTable()
        {
            DataTable table = new DataTable();

            table.Columns.Add("TagName", Type.GetType("System.String"));
            table.Columns.Add("HierarchicalName", Type.GetType("System.String"));
            table.Columns.Add("TagType", Type.GetType("System.Int32"));
            table.Columns.Add("DateCreated", Type.GetType("System.DateTime"));
            table.Columns.Add("Description", Type.GetType("System.String"));
            table.Columns.Add("StorageType", Type.GetType("System.Int16"));
            table.Columns.Add("EU", Type.GetType("System.String"));
            table.Columns.Add("AnalogMinRaw", Type.GetType("System.Double"));
            table.Columns.Add("AnalogMaxRaw", Type.GetType("System.Double"));
            table.Columns.Add("AnalogMinEU", Type.GetType("System.Double"));
            table.Columns.Add("AnalogMaxEU", Type.GetType("System.Double"));
            table.Columns.Add("Address", Type.GetType("System.String"));
            table.Columns.Add("Msg0", Type.GetType("System.String"));
            table.Columns.Add("Msg1", Type.GetType("System.String"));
            table.Columns.Add("AnalogRawType", Type.GetType("System.Int32"));
            table.Columns.Add("SourceTag", Type.GetType("System.String"));
            table.Columns.Add("SourceServer", Type.GetType("System.String"));
            table.Columns.Add("InterpolationType", Type.GetType("System.Byte"));
            table.Columns.Add("Dimension", Type.GetType("System.String"));

            return table;
        }

        private static void PopulateTagRow(DataTable table, Tag tag, string address)
        {
            aaTagType tagType = GetTagType(tag);
            DataRow dataRow = table.NewRow();
            table.Rows.Add(dataRow);
            Console.WriteLine(tag.Source);
            dataRow["TagName"] = tag.FQN;
            dataRow["HierarchicalName"] = tag.FQN;
            dataRow["TagType"] = (int)tagType;
            // DateCreated is the time the row was built, not a value taken from the service.
            dataRow["DateCreated"] = DateTime.Now;
            dataRow["Description"] = tag.Description;
            dataRow["StorageType"] = 1;
            // These fields apply to analog tags only; other tags get a single space for text and 0
            // for numbers. The raw and EU ranges are both taken from EngUnitMin and EngUnitMax.
            dataRow["EU"] = (tagType == aaTagType.Analog) ? tag.EngUnit : " ";
            dataRow["AnalogMinRaw"] = (tagType == aaTagType.Analog) ? tag.EngUnitMin : 0;
            dataRow["AnalogMaxRaw"] = (tagType == aaTagType.Analog) ? tag.EngUnitMax : 0;
            dataRow["AnalogMinEU"] = (tagType == aaTagType.Analog) ? tag.EngUnitMin : 0;
            dataRow["AnalogMaxEU"] = (tagType == aaTagType.Analog) ? tag.EngUnitMax : 0;
            dataRow["Address"] = address;
            dataRow["Msg0"] = (tagType == aaTagType.Discrete) ? tag.MessageOff : " ";
            dataRow["Msg1"] = (tagType == aaTagType.Discrete) ? tag.MessageOn : " ";
            // Discrete tags reuse EU for their two state messages joined by |, so the messages Off
            // and On give Off|On.
            if (tagType == aaTagType.Discrete)
            {
                dataRow["EU"] = dataRow["Msg0"]?.ToString() + '|' + dataRow["Msg1"]?.ToString(); 
            }
            dataRow["AnalogRawType"] = aaAnalogRawType.Float;
            dataRow["SourceTag"] = " ";
            dataRow["SourceServer"] = " ";
            dataRow["InterpolationType"] = (byte)GetInterpolationType(tag);
            dataRow["Dimension"] = (tagType == aaTagType.Analog) ? tag.Dimension : " ";
        }


        /// <summary>
        /// Matches the service's type text without regard to case; any other text maps to the
        /// aaTagType value 0.
        /// </summary>
        private static aaTagType GetTagType(Tag tag)
        {
            switch (tag.TagType.ToUpperInvariant())
            {
                case "ANALOG":
                    return aaTagType.Analog;
                case "DISCRETE":
                    return aaTagType.Discrete;
                case "STRING":
                    return aaTagType.String;
                case "EVENT":
                    return aaTagType.Event;
            }
            return 0;
        }

        /// <summary>
        /// Any unrecognised interpolation text falls back to ServerDefault.
        /// </summary>
        private static aaInterpolationType GetInterpolationType(Tag tag)
        {
            switch (tag.InterpolationType.ToUpperInvariant())
            {
                case "STAIRSTEP":
                    return aaInterpolationType.Stairstep;
                case "LINEAR":
                    return aaInterpolationType.Linear;
                case "APPLICATIONSETTING":
                    return aaInterpolationType.ApplicationSetting;
            }
            return aaInterpolationType.ServerDefault;
        }

       

        /// <summary>
        /// The group filter goes first because on premise it replaces the query source with the
        /// group's own tag collection; the later conditions are added to that query. Name and
        /// description are upper-cased on both sides, so a non-exact pump matches Area.PUMP1.
        /// </summary>
        private IQueryable<Tag> ApplyTagFilter(IGroup group, aaFilter filter, IQueryable<Tag> tags, Container container)
        {
            tags = ApplyGroupFilter(group, tags, container);
            if (filter.TagType != aaFilterTagType.All)
            {
                // Compares with the enum member's name, so the service's TagType text must equal
                // that name exactly.
                tags = tags.Where(t => t.TagType == filter.TagType.ToString());
            }
            if (!string.IsNullOrEmpty(filter.Name))
            {
                if (filter.ExactMatch)
                {
                    tags = tags.Where(t => t.FQN.ToUpper() == filter.Name.ToUpper());
                }
                else
                {
                    tags = tags.Where(t => t.FQN.ToUpper().Contains(filter.Name.ToUpper()));
                }
               
            }
            if (!string.IsNullOrEmpty(filter.Description))
            {
                if (filter.ExactMatch)
                {
                    tags = tags.Where(t => t.Description.ToUpper() == filter.Description.ToUpper());
                }
                else
                {
                    tags = tags.Where(t => t.Description.ToUpper().Contains(filter.Description.ToUpper()));
                }
            }
            return tags;
        }

        /// <summary>
        /// Selecting the server itself means no group filter. On premise the group must be an
        /// aaHttpGroup and its Key selects the group's tags; in the cloud only tags whose Source
        /// equals the group name are kept.
        /// </summary>
        private IQueryable<Tag> ApplyGroupFilter(IGroup group, IQueryable<Tag> tags, Container container)
        {
            // If server is selected, then no filtering is required.
            if (group != (IGroup)this)
            {
                if (isOnPrem)
                {
                    aaHttpGroup httpGroup = group as aaHttpGroup;
                    tags = container.TagGroups.ByKey(httpGroup.Key).Tags;
                }
                else
                {
                    tags = tags.Where(t => t.Source == group.Name);
                }
            }
            return tags;
        }

        /// <summary>
        /// Keeps the clock reading and only labels it as UTC: a local 10:00 becomes 10:00+00:00.
        /// </summary>
        private DateTimeOffset AsUtcDateTimeOffset(DateTime time)
        {
            return new DateTimeOffset(time.Ticks, TimeSpan.Zero);
        }

        /// <summary>
        /// This method gets the top level groups in the namespace from NCH and creates Collector groups
        /// in Client... as groupinterface is required for User interface to work.
        /// </summary>
        /// <param name="groupID"></param>
        /// <returns></returns>
        private List<aaHttpGroup> GetNameSpaceGroups(string groupID)
        {
            // Off premise it returns null. On premise a group id lists that group's children
            // ordered by name, and no id lists groups whose ParentID is the text 0. A failed query
            // is logged, marks LoggedOff on 503 and returns the groups collected so far.
            List<aaHttpGroup> groups = null;
            try { 
            if (isOnPrem)
            {
                DataServiceQuery<TagGroup> tagGroups = GetRestProxy().TagGroups;
                groups = new List<aaHttpGroup>();
                IQueryable<TagGroup> collection;
                if (!string.IsNullOrEmpty(groupID))
                {
                    collection = tagGroups.ByKey(groupID).Groups.OrderBy(t => t.GroupName);
                }
                else
                {
                    collection = tagGroups.Where(tg => tg.ParentID.Equals("0")); //Collectors.
                }
                foreach (TagGroup group in collection)
                {
                            groups.Add(new aaHttpGroup(this, group.GroupName, group.GroupID, group.ParentID));

                }
            }
                
            }
            catch (DataServiceQueryException ex)
            {
                Logger.LogError(String.Format($"HttpServer:GetNameSpaceGroups, REST API '{ex.Response.Query.RequestUri}' is failed. {ex.Message}"));
                if (ex.Response.StatusCode == 503)
                {
                    SetState(aaServerState.LoggedOff, ex.Message);
                }
            }
            return groups;

        }

        #endregion

        /// <summary>
        /// Blank input returns an empty list without a request; otherwise the input unit is passed
        /// in the Unit query option and each returned unit name is added.
        /// </summary>
        public List<string> GetSameDimensionEnggUnits(string inputEngineeringUnit)
        {
            List<string> sameDimentionUnits = new List<string>();
            try
            {
                if (string.IsNullOrWhiteSpace(inputEngineeringUnit))
                {
                    return sameDimentionUnits;
                }
                var collection = GetRestProxy().EngineeringUnits.AddQueryOption("Unit", inputEngineeringUnit);
                foreach (var item in collection)
                {
                    sameDimentionUnits.Add(item.Unit);
                }
            }
            catch (DataServiceQueryException ex)
            {
                Logger.LogTrace(String.Format($"HttpServer:GetSameDimensionEnggUnits, REST API '{ex.Response.Query.RequestUri}' is failed. {ex.Message}"));
                if (ex.Response.StatusCode == 503)
                {
                    SetState(aaServerState.LoggedOff, ex.Message);
                }
            }
            return sameDimentionUnits;
        }


        /// <summary>
        /// Looks up by dimension only; the unit argument does not affect the result, and an unknown
        /// dimension gives Color.Empty.
        /// </summary>
        public Color GetDimensionColor(string dimension,string unit)
        {
            Color color = Color.Empty;
            if(dimColorList.ContainsKey(dimension))
            {
                color = dimColorList[dimension];
            }
            return color;
        }

      

    }
}
