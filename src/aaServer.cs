/*
 * Holds the settings for one SQL Server–based historian database and manages the live session to
 * it, over SqlClient or over an HTTP SQL connection. Settings arrive from the constructors, from
 * an XML element or from property setters, and CreateXml writes them back in the same attribute
 * form. LogOn builds the connection string and opens a main and a worker SqlConnection under a
 * timed wait. It then checks the version, creates missing database objects, synchronises server
 * time and reports each state change to the owning server list. Methods ending in NoLock expect
 * the caller to hold ConnectionLock, while long worker queries serialise on the logon/logoff lock
 * instead. When a query finds the connection closed, the object logs off and a one-shot timer
 * retries the logon, switching between the configured primary and a discovered partner server when
 * dual mode is active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using ElleLix.HistClient.Database.Interface;
using ElleLix.HistClient.Util;
using Microsoft.Win32;

namespace ElleLix.HistClient.Database
{
    /// <summary>
    /// Registered for COM with late-bound dispatch, and it also acts as the root IGroup of a group
    /// tree: GetServer returns the object itself, and GetGroups supplies the top-level public and
    /// private groups. Every edit permission (paste, rename, delete, add) reports false, so the
    /// root node itself cannot be changed through the group interface.
    /// </summary>
    [ProgId("ElleLix.HistClient.Database.aaServer")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [Guid("F4EB7FA6-003E-4405-858B-42E20BC09B83")]
    [ComVisible(true)]
    public class aaServer : IServerInterface, IServerBase, IComparable, IGroup, IDisposable
    {
        #region Public Methods

        /// <summary>
        /// Every field gets a default here, so a bare instance can be configured through properties
        /// before LogOn. A null or empty name leaves m_name null; any other name is trimmed.
        /// Default timeouts are 5 seconds to connect and 120 seconds per query.
        /// </summary>
        public aaServer(string name)
        {
            if (!String.IsNullOrEmpty(name))
            {
                m_name = name.Trim();
            }
            m_connectionLock = new object();
            m_LogOnLogOffLock = new object();
            m_state = aaServerState.LoggedOff;
            m_bAutoConnect = true;
            m_databaseName = aaServerConstants.Runtime;
            m_bQuotedIdentifier = true;
            // These two values seed the ServerTime extrapolation. At first it runs from the local
            // clock; GetServerTimeFromServer replaces them with the server's UTC time and the tick
            // count at which it was read.
            m_tickCountOfLastServerTime = Environment.TickCount;
            m_latestServerTime = DateTime.Now;
            m_connectionTimeout = 5;
            m_queryTimeout = 120;
            m_trustedConnection = aaServerConstants.DEFAULTUSETRUSTEDCONNECTION;
            m_retainPassword = true;
            m_username = aaServerConstants.DEFAULTUSERNAME;
            // The default password constant is turned into a SecureString because the logon path
            // hands m_password straight to SqlCredential.
            m_password = aaUtilities.StringToSecureConvt(aaServerConstants.DEFAULTPASSWORD);
            m_StartPathWhenRestricted = "";
            m_bRestrictedMode = false;
            m_reconnectInterval = m_defaultReconnectInterval;
            m_useHttp = false;
            m_baseAddress = aaServerConstants.DEFAULTBASEURLADDRESS;
            m_virtualDirectoryName = aaServerConstants.DEFAULTVIRTUALDIRECTORYNAME;
            m_domain = "";
            m_sqlHttpConnection = null;
            m_iMajorVersion = 0;
            m_iMinorVersion = 0;
            // The value -1 means the collation has not been probed yet; IsCaseSensitive fills it
            // in lazily on the first read while logged on.
            m_iServerIsCaseSensitive = -1;
            m_bCredentialsSet = false;
            m_UNCPath = string.Empty;
            m_systemVersion = string.Empty;
            m_ServerVersion = null;
            m_schemaVersion = string.Empty;
            m_updateSchemaVersion = false;
            m_ServerType = aaServerType.Default;
            m_PartnerForConnectedServer = string.Empty;
            m_bIsDualEnabled = false;
            m_iHistorianServerVersion = 0;
            m_primaryServerMachineName = string.Empty;
            m_PartnerForPrimayServer = string.Empty;
            m_iNumberOfRetries = 0;
            m_bIsPrimaryPersist = true;
            m_bIsSwitched = false;
            m_serverList = null;
            m_iPort = 0;
            // This call must come after m_name is set, because the registry key it opens is built
            // from ServerName.
            ReadRegistryandSetDeepNamespace();
            m_bConnectionIsTimedOut = false;
            m_bWaitForPrimaryToRetry = false;
        }

        /// <summary>
        /// Restores a server from a saved XML element by chaining to the name constructor for
        /// defaults and then overriding them with attributes. SERVER_TYPE 0–3 maps to AppServer,
        /// Default, Unknown or DasLGHSWS; a missing attribute counts as 1, and any other number
        /// leaves the Default set by the chained constructor.
        /// </summary>
        internal aaServer(string name, aaXmlTools xml)
            : this(name)
        {
            switch (xml.IntAttribute("SERVER_TYPE", 1))
            {
                case 0: ServerType = aaServerType.AppServer; break;
                case 1: ServerType = aaServerType.Default; break;
                case 2: ServerType = aaServerType.Unknown; break;
                case 3: ServerType = aaServerType.DasLGHSWS; break;
            }
            // A DasLGHSWS server is just a UNC folder, so only UNC_PATH is read. Auto-connect and
            // the credentials-set flag are both cleared, which means LogonObeyingAutoConnect never
            // opens it on its own.
            if (ServerType == aaServerType.DasLGHSWS)
            {
                m_UNCPath = xml.StringAttribute("UNC_PATH");
                AutoConnect = m_bCredentialsSet = false;
                return;
            }
            // Missing attributes fall back to the defaults given here, not to the base
            // constructor's values. For example, without CONNECTION_TIMEOUT and QUERY_TIMEOUT both
            // become 15, where a name-only instance uses 5 and 120.
            m_trustedConnection = xml.BoolAttribute("TRUSTED_CONNECTION", true);
            m_username = xml.StringAttribute("LOGIN_ID", "sa");
            m_bCredentialsSet = true;
            m_retainPassword = xml.BoolAttribute("RETAIN_PASSWORD", false);
            m_password = xml.PasswordAttribute("PASSWORD", null, true);
            m_connectionTimeout = xml.IntAttribute("CONNECTION_TIMEOUT", 15);
            m_queryTimeout = xml.IntAttribute("QUERY_TIMEOUT", 15);
            m_domain = xml.StringAttribute("DOMAIN", "");
            // UseHttp is assigned through the property, whose re-logon step does nothing here
            // because a newly built instance is never logged on.
            UseHttp = xml.BoolAttribute("USE_HTTP", false);
            m_virtualDirectoryName = xml.StringAttribute("VIRTUAL_DIRECTORY_NAME", aaServerConstants.DEFAULTVIRTUALDIRECTORYNAME);
            m_baseAddress = xml.StringAttribute("BASEURLADDRESS", aaServerConstants.DEFAULTBASEURLADDRESS);
            m_reconnectInterval = ReadReconnectIntervalFromWinIni();
            // The configured name is kept as the primary machine name. MachineName returns this
            // value without querying while dual mode is on.
            m_primaryServerMachineName = name;

            // An optional "partner" child element holds the failover server's name. Without it the
            // partner is empty, and LogOn cannot fail over until a partner is discovered from the
            // server.
            aaXmlTools partnerNode = xml.SelectChildTool("partner");
            if (!object.Equals(partnerNode, null))
            {
                m_PartnerForPrimayServer = partnerNode.StringAttribute("NAME");
            }
            else
            {
                m_PartnerForPrimayServer = string.Empty;
            }
            ElleLix.Diagnostics.Logger.LogTrace("Partner name retrieved from XML file is : " + m_PartnerForPrimayServer);

            // Only the exact, case-sensitive text TRUE enables primary persistence. "true", an
            // empty value or a missing attribute all give false. CreateXml writes TRUE or FALSE,
            // and only when a partner is known.
            string persistPrimary = xml.StringAttribute("PERSIST_PRIMARY", "");
            ElleLix.Diagnostics.Logger.LogTrace("isPersistPrimary retrieved from XML file is : " + persistPrimary);
            if (string.Equals("TRUE", persistPrimary))
            {
                m_bIsPrimaryPersist = true;
                return;
            }
            m_bIsPrimaryPersist = false;
        }

        /// <summary>
        /// The server list is detached first, so the state changes raised by LogOff are no longer
        /// reported to it. The pending reconnection timer is disposed before logging off. Failures
        /// are logged as warnings and never leave Dispose.
        /// </summary>
        void IDisposable.Dispose()
        {
            m_serverList = null;

            try
            {
                if (m_reconnectTimer != null)
                {
                    m_reconnectTimer.Dispose();
                    m_reconnectTimer = null;
                }
                LogOff();
            }
            catch (Exception ex)
            {
                ElleLix.Diagnostics.Logger.LogWarning("Dispose: " + ex.Message);
            }
        }

        /// <summary>
        /// Orders servers by name using the culture-aware string comparison. Any argument that is
        /// not an aaServer, including null, compares as -1.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is aaServer)
            {
                aaServer server = (aaServer)obj;
                return m_name.CompareTo(server.m_name);
            }
            return -1;
        }

        public string Name
        {
            get
            {
                return m_name;
            }
        }

        /// <summary>
        /// Both namespace caches are dropped first, so each call re-reads the hierarchy from the
        /// server. Public top-level groups (parent key 0) are listed before private ones.
        /// </summary>
        public IGroup[] GetGroups()
        {
            List<IGroup> groups = new List<IGroup>();
            ResetNameSpace(aaGroupNameSpace.PublicNameSpace);
            AppendGroups(groups, aaGroupNameSpace.PublicNameSpace, 0);
            ResetNameSpace(aaGroupNameSpace.PrivateNameSpace);
            AppendGroups(groups, aaGroupNameSpace.PrivateNameSpace, 0);
            return groups.ToArray();
        }

        public IServerInterface GetServer()
        {
            return this;
        }

        public IGroup GetRestrictedGrpNode()
        {
            return m_RestGroupNode;
        }

        /// <summary>
        /// A null argument is ignored. An IGroup that is not an aaGroup is stored as null because
        /// of the "as" cast.
        /// </summary>
        public void SetRestrictedGrpNode(IGroup group)
        {
            if (null != group)
            {
                m_RestGroupNode = group as aaGroup;
            }
        }

        public bool PasteAllowed
        {
            get
            {
                return false;
            }
        }

        public bool RenamingAllowed
        {
            get
            {
                return false;
            }
        }

        public bool DeletionAllowed
        {
            get
            {
                return false;
            }
        }

        public bool TagAdditionAllowed
        {
            get
            {
                return false;
            }
        }

        public bool GroupAdditionAllowed
        {
            get
            {
                return false;
            }
        }

        public string SQLString
        {
            get
            {
                return "";
            }
        }

        public override String ToString()
        {
            return m_name;
        }

        /**
         * This is the primary connection timeout enhancement. The rationale is as follows:
         *  For failover seemless connections , we are connecting first with the primary and then connects to the partner
         *  After its configured retry attempts
         *  Whenever the Primary connection times out, the total time taken will be the summation of
         *              Connection timeout taken by the underlying provider +  Configured Connection
         *  Timeout by the Primary Server Object.
         *  Now to make sure that this time totally goes away we have retrieved the TimedOut Property from the connection.
        */
        public bool IsConnectionTimedOut
        {
            // Set to true by LogOn when a failed connection attempt ran to within one second of
            // its limit, and back to false once the main connection opens. For example, with a
            // 5-second timeout, a failure after 4.2 seconds counts as timed out and a failure
            // after 2 seconds does not.
            get
            {
                return m_bConnectionIsTimedOut;
            }
        }

        public int Port
        {
            get { return m_iPort; }
            set { m_iPort = value; }
        }

        /// <summary>
        /// The setter discards its value and the getter always returns false; IsManagedConnection
        /// below behaves the same way.
        /// </summary>
        public Boolean AIMSSOEnabled
        {
            set { }
            get { return false; }
        }

        public Boolean IsManagedConnection
        {
            set { }
            get { return false; }
        }

        public string EXPECTEDAFRWSSITEVERSION
        {
            get { return "1"; }
        }

        /// <summary>
        /// Null, empty or unchanged names are ignored. While logged on, a USE statement switches
        /// the open main session at once. HTTP commands pick up the new name through
        /// PreambleForHttp on their next call.
        /// </summary>
        public string Database
        {
            get
            {
                return m_databaseName;
            }
            set
            {
                if (!String.IsNullOrEmpty(value) && false == value.Equals(m_databaseName))
                {
                    m_databaseName = value;
                    if (LoggedOn)
                    {
                        ExecuteNonQuery("USE " + m_databaseName);
                    }
                }
            }
        }

        /// <summary>
        /// Turning trusted connection on marks credentials as set, which LogonObeyingAutoConnect
        /// requires. Turning it off never clears that flag.
        /// </summary>
        public bool TrustedConnection
        {
            get
            {
                return m_trustedConnection;
            }
            set
            {
                if (false == m_bCredentialsSet)
                {
                    if (value)
                    {
                        m_bCredentialsSet = true;
                    }
                }
                m_trustedConnection = value;
            }
        }

        public string LoginID
        {
            get
            {
                return m_username;
            }
            // Null is ignored. An empty ID is stored but does not mark credentials as set; only a
            // non-empty ID does.
            set
            {
                if (value != null)
                {
                    m_username = value;
                    if (false == m_bCredentialsSet && m_username.Length > 0)
                    {
                        m_bCredentialsSet = true;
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
        /// Converts to and from the SecureString held in m_password. A null value is ignored, so
        /// the password cannot be cleared this way.
        /// </summary>
        public string  PlainPassword
        {
            get
            {
                return aaUtilities.SecureToStringConvt(m_password);
            }
            set
            {
                if (value != null)
                {
                    m_password = aaUtilities.StringToSecureConvt(value);
                }
            }
        }

        /// <summary>
        /// The getter hides the domain (returns empty) unless trusted connection is on, but the
        /// stored value is kept and returns once trusted connection is enabled again.
        /// </summary>
        public string Domain
        {
            get
            {
                if (false == TrustedConnection)
                {
                    return "";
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
                return m_useHttp;
            }
            // Changing the transport while logged on forces a full logoff and logon, so the open
            // connection always matches the flag. The logon status message is discarded, so
            // failures show up only through State and the server list notifications.
            set
            {
                bool bWasLoggedOn = LoggedOn;
                m_useHttp = value;
                if (bWasLoggedOn)
                {
                    this.LogOff();
                    string statusMessage;
                    this.LogOn(out statusMessage);
                }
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

        public bool LoggedOn
        {
            get
            {
                return aaServerState.LoggedOn == m_state;
            }
        }

        public bool QuotedIdentifier
        {
            get
            {
                return m_bQuotedIdentifier;
            }
            // The setting is also sent in every HTTP preamble and reapplied by LogOn after each
            // connect. The statement here only updates an already open SqlClient session.
            set
            {
                if (value != m_bQuotedIdentifier)
                {
                    m_bQuotedIdentifier = value;
                    if (LoggedOn)
                    {
                        ExecuteNonQuery("SET QUOTED_IDENTIFIER " + (m_bQuotedIdentifier ? "ON" : "OFF"));
                    }
                }
            }
        }

        /// <summary>
        /// Runs under the connection lock because the NoLock query shares the main connection with
        /// every other caller.
        /// </summary>
        public ArrayList Databases
        {
            get
            {
                ArrayList list = new ArrayList();
                lock (m_connectionLock)
                {
                    foreach (DataRowView dataView in CreateDataViewNoLock("SELECT name FROM master..sysdatabases"))
                    {
                        list.Add(dataView[0]);
                    }
                }
                return list;
            }
        }

        public string SchemaVersion
        {
            get
            {
                // Read the schema version from the system variable, if the schemaversion is not cashed or if the version 
                // needs refreshing (in this class meaning that the schema has been updated by the dialogue).
                if (String.IsNullOrEmpty(m_schemaVersion) || m_updateSchemaVersion)
                {
                    try
                    {
                        m_schemaVersion = GetSystemParameter(SCHEMAVERSIONVARIABLENAME);
                        m_updateSchemaVersion = false;
                    }
                    catch (Exception ex)
                    {
                        // no schema version in this or is this a version 7 or earlier...
                        m_schemaVersion = string.Empty;
                        ElleLix.Diagnostics.Logger.LogWarning("SchemaVersion: " + ex.ToString());
                    }
                }
                return m_schemaVersion;
            }
        }

        public string MachineName
        {
            get
            {
                // In dual mode, the machine name saved during logon is returned without a round
                // trip. Otherwise @@SERVERNAME is tried first, and SERVERPROPERTY('MachineName')
                // is used when that comes back empty.
                if (m_bIsDualEnabled)
                {
                    return m_primaryServerMachineName;
                }

                string machineName = ExecuteSingleStringValueCommand("SELECT machineName = @@SERVERNAME");
                
                if (machineName == null || machineName.Length == 0)
                {
                    machineName = ExecuteSingleStringValueCommand("SELECT SERVERPROPERTY('MachineName')");
                }
                return machineName;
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
                // Not logged on: reports true without caching, so the probe runs after a later
                // logon. The probe returns a row only when N'a' equals N'A' under the server
                // collation, which marks the server case-insensitive (0). An exception resets the
                // cache to -1 so the next read probes again. Both -1 and 1 report true.
                if (m_iServerIsCaseSensitive == -1)
                {
                    if (!LoggedOn)
                    {
                        return true;
                    }
                    try
                    {
                        m_iServerIsCaseSensitive = 1;
                        // cache lookup result in instance variable
                        lock (m_connectionLock)
                        {
                            if (1 <= CreateDataViewNoLock("SELECT 80 WHERE N'a' = N'A'").Count)
                            {
                                m_iServerIsCaseSensitive = 0;
                            }
                        }
                    }
                    catch
                    {
                        m_iServerIsCaseSensitive = -1;
                    }
                }
                bool isCaseSensitive = true;
                switch (m_iServerIsCaseSensitive)
                {
                    case 0: isCaseSensitive = false; break;
                    case -1: break;       // unchanged
                    case 1: break;        // unchanged
                }
                return isCaseSensitive;
            }
        }

        public string SystemVersion
        {
            get
            {
                // The cache is refilled only while it is empty. With ORDER BY Name, a server that
                // has both rows yields the HistorianVersion row, because that name sorts before
                // SystemVersion.
                if (String.IsNullOrEmpty(m_systemVersion))
                {
                    m_systemVersion = ExecuteSingleStringValueCommand("SELECT v=CAST(Value AS nvarchar(max)) FROM "
                        + m_databaseName + "..SystemParameter WHERE Name IN ('HistorianVersion','SystemVersion') ORDER BY Name");
                }
                return m_systemVersion;
            }
        }

        /// <summary>
        /// Joins the first two comma-separated parts of SystemVersion: "9,0,1003,0" gives "9.0".
        /// Any failure, such as fewer than two parts, is logged and the localized "unknown" text is
        /// returned instead.
        /// </summary>
        public string RevisionNumber
        {
            get
            {
                try
                {
                    string[] parts = GetSystemVersionParts();
                    return parts[0] + "." + parts[1];
                }
                catch (Exception ex)
                {
                    ElleLix.Diagnostics.Logger.LogWarning("RevisionNumber: " + ex.Message);
                }
                return s_localizer.GetString("aaServer_Unknown");
            }
        }

        public bool IsVersion9OrHigher
        {
            get
            {
                // Not logged on: returns true and leaves the cache at 0. A version with no comma,
                // or one starting with a comma, returns false without caching. A non-numeric
                // leading part makes int.Parse throw. Once parsed, the major number is cached and
                // shared with IsVersion10Pt2OrHigher.
                if (m_iMajorVersion == 0)
                {
                    if (!LoggedOn)
                    {
                        return true;
                    }
                    // major version number is not yet know -> find out from server

                    string systemVersion = SystemVersion;

                    // split string systemVersion that looks like this: "9,0.1003,0"
                    int firstComma = systemVersion.IndexOf(",", StringComparison.OrdinalIgnoreCase);
                    if (firstComma <= 0)
                    {
                        return false;
                    }
                    systemVersion = systemVersion.Substring(0, firstComma);
                    m_iMajorVersion = int.Parse(systemVersion, CultureInfo.InvariantCulture);
                }

                return m_iMajorVersion >= 9;
            }
        }

        public Version ServerVersion
        {
            get
            {
                // Commas become dots before parsing, so "9,0,1003,0" becomes Version 9.0.1003.0.
                // An empty or malformed SystemVersion makes the Version constructor throw, and
                // callers such as IsVersion23OrHigher and EventBlockCompatibleVersion pass that
                // exception on.
                if (m_ServerVersion == null)
                {
                    // split string systemVersion that looks like this: "9,0.1003,0"
                    m_ServerVersion = new Version(SystemVersion.Replace(",", "."));
                }
                return m_ServerVersion;
            }
        }

        public bool IsVersion10Pt2OrHigher
        {
            get
            {
                // The result is computed once per instance. The finally block marks it as
                // retrieved even when parsing fails, or when no comma is found (which caches
                // false). Only the not-logged-on exit skips the cache. The actual test is a major
                // version of 10 or more.
                if (serverVersionRetrieved)
                {
                    return isVersion10Pt2OrHigher;
                }

                //This first check is very specific to check if the code is running in Trend's server process 
                //and the connection isn't made. This is to prevent the exception that we will get from server
                //code when we perform SQL query without opening the connection.
                if (!LoggedOn)
                {
                    isVersion10Pt2OrHigher = false;
                    return isVersion10Pt2OrHigher;
                }

                try
                {
                    // major version number is not yet known -> find out from server
                    string systemVersion = SystemVersion;

                    // split string systemVersion that looks like this: "9,0.1003,0"
                    int firstComma = systemVersion.IndexOf(",");
                    if (firstComma <= 0)
                    {
                        isVersion10Pt2OrHigher = false;
                        return isVersion10Pt2OrHigher;
                    }
                    string majorVersionString = systemVersion.Substring(0, firstComma);
                    m_iMajorVersion = int.Parse(majorVersionString, CultureInfo.InvariantCulture);
                }
                catch (Exception e)
                {
                    ElleLix.Diagnostics.Logger.LogError("IsVersion10Pt2OrHigher: " + e.Message);
                    isVersion10Pt2OrHigher = false;
                    return isVersion10Pt2OrHigher;
                }
                finally
                {
                    serverVersionRetrieved = true;
                }

                isVersion10Pt2OrHigher = (m_iMajorVersion >= 10);

                return isVersion10Pt2OrHigher;
            }
        }

        /// <summary>
        /// 2020R1 i.e version 20.1 or higher required by chart component. return true for 20 minor R1
        /// </summary>
        public bool IsVersion20Major1MinorOrHigher
        {
            get
            {
                Version compareVersion = new Version("20.1.0.0"); //2020R1
                return ServerVersion >= compareVersion;
            }
        }

        public bool IsVersion231OrHigher
        {
            get
            {
                // While logged on, the current SystemVersion is parsed afresh; an empty or
                // whitespace value gives false. While logged off, the cached ServerVersion is
                // used. Any parse or version exception is logged at trace level and gives false.
                bool isVersion231 = false;
                try
                {
                    if (LoggedOn)
                    {
                        string version = SystemVersion;
                        if (!string.IsNullOrWhiteSpace(version))
                        {
                            if(new Version(version.Replace(",", ".")) >= new Version(s_historianVersion))
                            {
                                isVersion231 = true;
                            }
                            else
                            {
                                isVersion231 = false;
                            }
                        }
                    }
                    else
                    {
                        if(ServerVersion >= new Version(s_historianVersion))
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                catch(Exception)
                {
                    ElleLix.Diagnostics.Logger.LogTrace("Warning! Failed to get the version of the Historian. Server must be logged on first!");
                }
                return isVersion231;
            }

        }

        public bool IsVersion23OrHigher
        {
            get
            {
                return (ServerVersion.Major >= 23);
            }
        }

        public aaInterpolationType InterpolationTypeInteger
        {
            get
            {
                // The parameter text is parsed as an integer and cast to the enum without a range
                // check. Unparsable text gives 0 for the integer setting and 1 for the real
                // setting (below). Not logged on, or no value, gives the named enum default
                // instead.
                if (LoggedOn)
                {
                    string value = GetSystemParameter("InterpolationTypeInteger");
                    if (value != null && value.Length > 0)
                    {
                        int type = 0;
                        try
                        {
                            type = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                        }
                        catch (Exception ex)
                        {
                            ElleLix.Diagnostics.Logger.LogError("Error interpolating type integer: " + ex.ToString());
                            type = 0;
                        }
                        return (aaInterpolationType)type;
                    }
                }
                return aaInterpolationType.Stepped;
            }
        }

        public aaInterpolationType InterpolationTypeReal
        {
            get
            {
                if (LoggedOn)
                {
                    string value = GetSystemParameter("InterpolationTypeReal");
                    if (value != null && value.Length > 0)
                    {
                        int type = 1;
                        try
                        {
                            type = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                        }
                        catch (Exception ex)
                        {
                            ElleLix.Diagnostics.Logger.LogError("Error interpolating real type: " + ex.ToString());
                            type = 1;
                        }
                        return (aaInterpolationType)type;
                    }
                }
                return aaInterpolationType.Linear;
            }
        }

        /// <summary>
        /// Parts 2 and 3 of the comma-split SystemVersion: "9,0,1003,0" gives patch "1003" and
        /// build "0". A version with fewer parts throws IndexOutOfRangeException.
        /// </summary>
        public string PatchLevel
        {
            get
            {
                return GetSystemVersionParts()[2];
            }
        }

        public string Build
        {
            get
            {
                return GetSystemVersionParts()[3];
            }
        }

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

        //Get the time zone registry name for the current server
        public string TimeZoneRegistryName
        {
            get
            {
                // Queries only while logged on and holds the connection lock for the query. Errors
                // are logged, and both errors and a logged-off state return an empty string.
                try
                {
                    if (LoggedOn)
                    {
                        lock (m_connectionLock)
                        {
                            return TimeZoneRegistryNameNoLock;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ElleLix.Diagnostics.Logger.LogWarning("TimeZoneRegistryName: " + ex.ToString());
                }
                return string.Empty;
            }
        }
        public int UTCOffset
        {
            get
            {
                // The server's local-minus-UTC difference in minutes, so a server at UTC+05:30
                // gives 330. The value is cached until LogOffCommon clears the flag. There is no
                // logged-on check, so a closed connection makes the query throw
                // ApplicationException.
                lock (m_connectionLock)
                {
                    if (!m_utcOffsetObtained)
                    {
                        DataView dataView = CreateDataViewNoLock("SELECT Offset=Datediff(mi, Getutcdate(), Getdate())");
                        m_utcOffset = (int)dataView[0][0];
                        m_utcOffsetObtained = true;
                    }
                    return m_utcOffset;
                }
            }
        }

        public aaTimeZone TimeZone
        {
            get
            {
                lock (m_connectionLock)
                {
                    // The lookup is attempted once per session: the flag is set even after a
                    // failure, so the cached time zone stays null until LogOffCommon resets it.
                    // The owner's shared time zone list is preferred, and a fresh list is built
                    // only when there is no owner.
                    if (!m_timeZoneObtained)
                    {
                        try
                        {
                            string timeZoneRegistryName = this.TimeZoneRegistryNameNoLock;
                            aaTimeZoneList timeZones;
                            if (m_serverList != null)
                            {
                                timeZones = m_serverList.TimeZones;
                            }
                            else
                            {
                                timeZones = new aaTimeZoneList();
                            }
                            m_timeZone = timeZones.GetTimeZoneByRegistryName(timeZoneRegistryName);
                        }
                        catch (Exception ex)
                        {
                            ElleLix.Diagnostics.Logger.LogWarning("TimeZone: " + ex.Message);
                        }
                        m_timeZoneObtained = true;
                    }
                    return m_timeZone;
                }
            }
        }

        public DateTime ServerTime
        {
            get
            {
                // Extrapolates from the last synchronised value by the local milliseconds elapsed
                // since then, and stores the result as the new base. The lock keeps the time and
                // the tick count consistent with GetServerTimeFromServer and UpdateSimServerTime,
                // which write them under the same lock.
                lock (m_connectionLock)
                {
                    int currentTickCount = Environment.TickCount;
                    int tickDelta = currentTickCount - m_tickCountOfLastServerTime;
                    // Environment.TickCount wraps about every 24.9 days. A negative difference is
                    // shifted up by int.MaxValue + 1 so the value added is never negative.
                    if (tickDelta < 0)
                    {
                        tickDelta += int.MaxValue;
                        ++tickDelta;
                    }
                    m_latestServerTime = m_latestServerTime.AddMilliseconds(tickDelta);
                    m_tickCountOfLastServerTime = currentTickCount;
                    return m_latestServerTime;
                }
            }
        }

        /// <summary>
        /// Gets/Sets the authentication method. "Integrated Security" or "SQL Server Security"(default).
        /// </summary>
        public string AuthenticationMethod
        {
            get
            {
                if (TrustedConnection)
                {
                    return s_localizer.GetString("aaServer_IntegratedSecurity");
                }
                else
                {
                    return s_localizer.GetString("aaServer_SQLServerSecurity");
                }
            }
            // Null or empty values are ignored. Only a case-insensitive match (invariant upper
            // case) with the localized integrated-security label selects trusted connection; any
            // other text selects SQL Server security.
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }
                if (s_localizer.GetString("aaServer_IntegratedSecurity").ToUpper(CultureInfo.InvariantCulture) == value.ToUpper(CultureInfo.InvariantCulture))
                {
                    TrustedConnection = true;
                }
                else
                {
                    TrustedConnection = false;
                }
            }
        }

        public string AccessMethod
        {
            get
            {
                if (UseHttp)
                {
                    return s_localizer.GetString("aaServer_UsingHTTP");
                }
                else
                {
                    return s_localizer.GetString("aaServer_Using.NETSQLClient");
                }
            }
        }

        public bool AutoConnect
        {
            get
            {
                // LogOn sets this to true on success and LogOffCommon clears it. CheckForClosed
                // sets it back to true so the reconnection timer can log on again.
                return m_bAutoConnect;
            }
            set
            {
                m_bAutoConnect = value;
            }
        }

        public string UNCPath
        {
            get { return m_UNCPath; }
            set
            {
                if (value != null)
                {
                    m_UNCPath = value;
                }
            }
        }

        /// <summary>
        /// LogOn clears this, and UpdatePartnerFromPrimaryServer sets it once a partner is found.
        /// While it is true, CreateConnectionString targets the partner name and MachineName
        /// returns the cached primary name.
        /// </summary>
        public bool IsDualModeEnabled
        {
            get { return m_bIsDualEnabled; }
            set
            {
                m_bIsDualEnabled = value;
            }
        }

        /// <summary>
        /// The data source written into the last connection string built. The reconnection log
        /// messages use it in dual mode, so they name the machine that was actually lost.
        /// </summary>
        public string ConnectedServer
        {
            get { return m_connectedServer; }
        }

        /// <summary>
        /// Returns whether the deepnamespace flag is enabled or not
        /// </summary>
        internal bool DeepNamespaceEnabled
        {
            get { return this.deepNamespace; }
        }
        public bool WaitForPrimaryServerToRetry
        {
            // While true (the default), a failed LogOn reports failure at once instead of retrying
            // against the partner server.
            get { return m_bWaitForPrimaryToRetry; }
            set { m_bWaitForPrimaryToRetry = value; }
        }

        /// <summary>
        /// Returns True if Server version is compatible for showing Event blocks
        /// </summary>
        public bool EventBlockCompatibleVersion
        {
            get { return ServerVersion >= EventBlockServerVersion; }
        }

        /// <summary>
        /// A successful check always ends logged off with reconnection disabled, even if the object
        /// was logged on before, because LogOn first closes any existing session.
        /// </summary>
        public bool Test(out string statusMessage)
        {
            if (LogOn(out statusMessage))
            {
                this.LogOff();
                return true;
            }
            return false;
        }

        // Event Block Status corresponding to the value set for EventStorageMode runtime parameter on the server
        public bool EventBlockStorageStatus { get; private set; }

        // Will initiate the Logon to the server if autoconnect is enabled and the server has not been successfully
        // connected to yet since startup.
        public bool LogonObeyingAutoConnect()
        {
            // Logs on only when auto-connect is on and credentials have been set, using the full
            // connection timeout and the missing-object check. Unlike the public LogOn, it keeps
            // the failover state from earlier sessions.
            if (LoggedOn)
            {
                return true;
            }
            string statusMessage;
            return m_bAutoConnect && m_bCredentialsSet && LogOn(out statusMessage, m_connectionTimeout, true);
        }

        /// <summary>
        /// This is the standard connection method.
        /// However, it does not check for valid version nor missing db objects- use IsCompatibleVersion and CheckForMissingObjects as appropriate for need.
        /// </summary>
        /// <param name="statusMessage"></param>
        /// <returns></returns>
        public bool LogOn(out string statusMessage)
        {
            // Clears all failover state so the attempt starts from the configured primary with a
            // fresh retry count. Dual mode is re-established only if the server reports a partner
            // after connecting.
            m_bIsDualEnabled = false;
            m_PartnerForConnectedServer = string.Empty;
            m_iHistorianServerVersion = 0;
            m_primaryServerMachineName = string.Empty;
            m_iNumberOfRetries = 0;
            m_connectedServer = string.Empty;
            return LogOn(out statusMessage, m_connectionTimeout, true);
        }

        /// <summary>
        /// This is same as LogOn but is more meaningful for reporting LogIn status. The check for the log on status for the retries needs to be modified.
        /// For logon, it is making it default to retry.
        /// 
        /// Login call happens when GV or upgrade tool needs call it directly (not through LogOnObeyingAutoConnect.
        /// 
        /// The logic in LogIn checks against the valid return result of false, but all other connections (through LogonObeyingAutoConnect and QuickLogon call upto LogOn) doesn't. 
        /// Therefore, when i modified this to solve the partner connection issue, the behavior of the server was getting impacted, because it was not retried.
        ///Hence creating a LogIn Method for differentiating and catering the check with retries.
        /// </summary>
        /// <param name="statusMessage"></param>
        /// <param name="passiveCall">Represents if the call is to be treated as a passive call - no error message display is expected. </param>
        /// <returns></returns>
        public bool LogIn(out string statusMessage, bool passiveCall)
        {
            // Clears the same failover state as LogOn and makes the same call to the private
            // overload.
            m_bIsDualEnabled = false;
            m_PartnerForConnectedServer = string.Empty;
            m_iHistorianServerVersion = 0;
            m_primaryServerMachineName = string.Empty;
            m_iNumberOfRetries = 0;
            m_connectedServer = string.Empty;
            return LogOn(out statusMessage, m_connectionTimeout, true);
        }

        public bool QuickLogon()
        {
            string statusMessage;
            // Uses a one-second connect limit and reuses whatever missing-object setting the last
            // LogOn stored in m_dbCheck. With a one-second limit, every failure is flagged as
            // timed out, because the threshold works out to 0 ms.
            return LoggedOn || LogOn(out statusMessage, 1, m_dbCheck);
        }

        /// <summary>
        /// Retrieve the custom port number specified in the server name.
        /// This can be used to query the history index, version
        /// </summary>
        /// <returns> 1433 - port number, if the value is set to 0, default SQL Port is returned </returns>
        private int GetSQLServerCustomPort()
        {
            // Reads the port from a name of the form host,port: "HOST\INST,1444" gives 1444. A
            // name without a comma, or with non-numeric text after it such as "HOST,abc", gives 0.
            int pportNo = 0;
            //Port is specified in the server name with the specified format: <Server Name>,<Port Number>
            string[] parts = this.Name.Split(commaSeparator.ToCharArray());

            if (parts.Length > 1)
            {
                int.TryParse(parts[1], out pportNo);

                if (pportNo == 0)
                {
                    return 0;
                }

            }
            return pportNo;
        }

        /// <summary>
        /// Get the instance name of SQL Server Instance.
        /// </summary>
        /// <returns>Default instance (or) Empty string</returns>
        private string GetSQLInstanceName()
        {
            // "HOST\INST,1444" splits at the backslash into the last part "INST,1444", and the
            // comma split then leaves "INST". A name without a backslash, such as "HOST,1444",
            // gives an empty instance.
            string serverName = this.Name;
            string instanceOrDefaultName = string.Empty;

            if (!string.IsNullOrEmpty(serverName) && serverName.Contains(backslashSeperator))
            {
                //Split the server name using backslash
                string [] instanceParsingParts = serverName.Split(backslashSeperator.ToCharArray());

                if (instanceParsingParts.Length != 0)
                {
                    // return last part, which is  instancename
                   instanceOrDefaultName = instanceParsingParts.LastOrDefault();
                }

                //The below line is to avoid getting the custom port number to be appended to the instance name
                //Name would be specified in the format of <Server Name>\instanceName, <Port Number>
                if (serverName.Contains(commaSeparator))
                {
                    instanceParsingParts = instanceOrDefaultName.Split(commaSeparator.ToCharArray());
                    instanceOrDefaultName = instanceParsingParts.FirstOrDefault();
                }
            }
            return instanceOrDefaultName;
        }

        private void UpdatePartnerFromPrimaryServer(bool isPartnerConfigured)
        {
            // Runs after a successful logon, when LoggedOn is already true, so the
            // HistorianVersion parameter can be read. Only servers whose leading version number is
            // 11 or more are asked for a partner.
            m_iHistorianServerVersion = GetHistorianServerVersion();
            //History Index for HS_R2.5SP1 = 10
            //HistoryIndex for GA = 11;
            if (m_iHistorianServerVersion >= 11)
            {
                //This test needs to make sure it's connected to the primary server
                //or the appserver/hcgateway will switch the pair around
                m_PartnerForConnectedServer = this.GetHistServerPartner();

                if (!string.IsNullOrEmpty(m_PartnerForConnectedServer))
                {
                    //We assume that the partner name will be same as that of the configured machine name
                    //Retrieve the instance name/port name from the configured server object.
                    string instanceName = GetSQLInstanceName();

                    // The partner gets the same instance and port as the configured name. For
                    // example, configured "PRI\INST,1444" with partner "sec" becomes
                    // "SEC\INST,1444" after the upper-casing below. The port in the name takes
                    // precedence over the Port property.
                    StringBuilder hostNameBuilder = new StringBuilder();
                    if (!string.IsNullOrEmpty(instanceName))
                    {   // make sure there is a backslash
                        hostNameBuilder.Append(backslashSeperator).Append(instanceName);
                    }

                    int customPortNumber = this.GetSQLServerCustomPort();
                    if (customPortNumber > 0)
                    {
                        hostNameBuilder.Append(commaSeparator).Append(customPortNumber);
                    }
                    else if (this.m_iPort > 0)
                    {
                        hostNameBuilder.Append(commaSeparator).Append(m_iPort.ToString());
                    }

                    m_PartnerForConnectedServer += hostNameBuilder.ToString();

                    ElleLix.Diagnostics.Logger.LogInfo(string.Format("Retrieved partner name for current server(Primary or Partner):{0}.", m_PartnerForConnectedServer));
                    m_PartnerForConnectedServer = m_PartnerForConnectedServer.ToUpper(); 
                    
                    // MachineName still queries the server here, because LogOn cleared dual mode
                    // before calling this method. Dual mode is switched on only at the end, after
                    // this value is cached.
                    if (string.IsNullOrEmpty(m_primaryServerMachineName))
                    {
                        m_primaryServerMachineName = this.MachineName.ToUpper();
                    }
                    
                    // Unless this connection is itself a failover to the partner, the partner the
                    // server reports replaces the configured one. The owning list is then updated,
                    // or a partner entry is added when none was configured. The list is never null
                    // here, because GetPartnerServerName at the start of LogOn creates it.
                    if (!m_bIsSwitched && !string.Equals(m_PartnerForPrimayServer, m_PartnerForConnectedServer))
                    {
                        m_PartnerForPrimayServer = m_PartnerForConnectedServer;
                    }
                    if (!m_bIsSwitched)
                    {
                        if (isPartnerConfigured)
                        {
                            if (!string.Equals(m_primaryServerMachineName,m_PartnerForPrimayServer))
                            {
                                m_serverList.UpdatePartner(this.Name, m_PartnerForPrimayServer, m_bIsPrimaryPersist);
                                }
                        }
                        else
                        {
                            m_serverList.AddPartner();
                        }
                    }

                    //Since we have established that the current server on which connection is made 
                    //has partner enabled.  We are reducing the retry time.
                    m_reconnectInterval = 10;
                    // Dual mode makes CreateConnectionString target m_PartnerForConnectedServer on
                    // the next attempt. That is how a lost primary is retried through its partner,
                    // and a lost partner through the primary, every 10 seconds.
                    m_bIsDualEnabled = true;
                }
            }
        }

        private bool GetPartnerServerName()
        {
            // Creates the owning server list on demand so later steps can rely on it. When not
            // switched, it reloads the configured partner for this name. Any non-null result, even
            // an empty string, counts as configured, and that choice decides between UpdatePartner
            // and AddPartner after logon.
            bool isPartnerConfigured = false;
            if (m_serverList == null)
            {
                ElleLix.Diagnostics.Logger.LogTrace("Server list is not yet created. So create it now.");
                m_serverList = new aaServers(true);
            }

            //If we are establishing the connection for the first time
            //(or) if we are switching on purpose
            //we have to make sure to reset this value to empty
            if ((m_serverList != null) && !m_bIsSwitched)
            {
                m_PartnerForPrimayServer = null;
                m_PartnerForPrimayServer = m_serverList.GetPartnerServerName(this.Name);

                if (!string.IsNullOrEmpty(m_PartnerForPrimayServer))
                {
                    ElleLix.Diagnostics.Logger.LogTrace("Partner for primary server retrieved from XML as : " + m_PartnerForPrimayServer);
                }

                if (m_PartnerForPrimayServer != null)
                {
                    isPartnerConfigured = true;
                }
            }
            return isPartnerConfigured;
        }

        /// <summary>
        /// This routine is for adding the re-connection logic, if we are getting the Primary, our closest release, we need to try and establish with the Partner Name
        /// 
        /// When the first time configuration setting retrieved , we don't have any value in the Primary Server object cached, 
        /// we need to retrieve the Primary Server Details for every time and check if the server object has a Partner name, 
        /// </summary>
        /// <param name="statusMessage"></param>
        /// <param name="connectionTimeout"></param>
        /// <param name="doDBCheck"></param>
        /// <returns></returns>
        [PermissionSet(SecurityAction.Demand, Name = "Execution")]
        private bool LogOn(out string statusMessage, int connectionTimeout, bool doDBCheck)
        {
            // The partner lookup comes first, so its result can steer
            // UpdatePartnerFromPrimaryServer once the connection succeeds.
            bool isPartnerConfigured = GetPartnerServerName();
            Cursor previousCursor = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            // Stored so that QuickLogon, used by reconnection and failover retries, repeats the
            // same missing-object choice.
            m_dbCheck = doDBCheck;
            // A DasLGHSWS server counts as logged on exactly when its UNC folder exists. No SQL
            // connection is made, and nothing is reported to the server list.
            if (m_ServerType == aaServerType.DasLGHSWS)
            {
                bool bLogOnSucceeded = Directory.Exists(m_UNCPath);
                statusMessage = string.Empty;

                if (bLogOnSucceeded)
                {
                    statusMessage = s_localizer.Format("aaServer_LGHLoggedOnMessage", m_UNCPath, m_name);
                    m_state = aaServerState.LoggedOn;
                }
                else
                {
                    statusMessage = s_localizer.Format("aaServer_LGHLoggedOnError", m_UNCPath, m_name);
                    m_state = aaServerState.LogOnFailed;
                }
                ElleLix.Diagnostics.Logger.LogTrace("IServerInterface.LogOn status: " + bLogOnSucceeded);
                ElleLix.Diagnostics.Logger.LogTrace("IServerInterface.LogOn status message: " + statusMessage);
                return bLogOnSucceeded;
            }

            // Closes any previous connections and clears the per-session caches. It also clears
            // auto-connect, which is set back to true only on success.
            LogOffCommon();
            Thread.Sleep(100);

            try
            {
                SetState(aaServerState.LoggingOn, s_localizer.Format("aaServer_LoggingOnMessage", connectionTimeout));

                // Holding the logon/logoff lock stops worker queries, which take the same lock,
                // from using connections that are being replaced.
                lock (m_LogOnLogOffLock)
                {
                    if (UseHttp)
                    {
                        lock (m_connectionLock)
                        {
                            m_sqlHttpConnection = new aaSqlHttpConnection();
                            m_sqlHttpConnection.BaseAddress = BaseURLAddress;
                            m_sqlHttpConnection.SQLServer = VirtualDirectoryName;
                            m_sqlHttpConnection.LoginID = LoginID;
                            m_sqlHttpConnection.Password = Password;
                            m_sqlHttpConnection.Domain = Domain;
                            m_sqlHttpConnection.Open();
                        }
                        
                    }
                    else 
                    {
                        lock (m_connectionLock)
                        {
                            // The SqlClient permission assertion covers both connection opens and
                            // is reverted in the finally block below.
                            new SqlClientPermission(PermissionState.Unrestricted).Assert();
                            try
                            {
                                // The main and worker connections use identical strings. SQL
                                // logins are passed through SqlCredential, which requires a
                                // read-only SecureString. After this step the stored password can
                                // be replaced through the setters but no longer edited in place.
                                m_connection = new SqlConnection(CreateConnectionString(connectionTimeout));
                                if (false == m_trustedConnection)
                                {
                                    m_password.MakeReadOnly();
                                    m_connection.Credential = new SqlCredential(m_username, m_password);
                                }

                                m_workerConnection = new SqlConnection(CreateConnectionString(connectionTimeout));
                                if (false == m_trustedConnection)
                                {
                                    m_password.MakeReadOnly();
                                    m_workerConnection.Credential = new SqlCredential(m_username, m_password);
                                }

                                Stopwatch stopwatch = new Stopwatch();
                                bool connectSuccess = false;
                                stopwatch.Reset();
                                // The main connection opens on a separate thread so that the wait
                                // below can enforce the timeout itself. SetRegionalLanguage runs
                                // on that thread right after the open, while the waiting thread
                                // holds the connection lock. The stopwatch starts only when the
                                // thread runs, so until then elapsed time stays 0 and the wait
                                // keeps going.
                                Thread thread = new Thread(delegate ()
                                {
                                    try
                                    {
                                        stopwatch.Start();
                                        m_connection.Open();
                                        //We are setting to success when there is no issue in opening the connection
                                        //Hence by this connection is established
                                        connectSuccess = true;
                                        SetRegionalLanguage();

                                        //Standard connection timeout check.
                                        //As Connection has been made, resetting the flag to False.
                                        m_bConnectionIsTimedOut = false;
                                    }
                                    catch(Exception exe)
                                    {
                                        ElleLix.Diagnostics.Logger.LogTrace("Connection Open: " + exe.Message);
                                    }
                                });

                                // A background thread never keeps the process alive if an
                                // abandoned open is still blocked after the wait gives up.
                                thread.IsBackground = true;
                                thread.Start();

                                //Timeout chcking: conncection time cannot be less than 1 second.
                                if (connectionTimeout < 1)
                                {
                                    connectionTimeout = 5;
                                }

                                //While loop to check for connection being established. Or just timed out.
                                //When thread getting checked from while loop, it doesnt terminate actually.
                                //When connection getting timedout, stopwatch will still be running.
                                //1ms was relaxing the stopwatch value, testing did not show degrade in performance.
                                while (!thread.Join(1) && connectionTimeout * 1000 > stopwatch.ElapsedMilliseconds) { }

                                //We should stop the stopwatch now.
                                stopwatch.Stop();

                                //if connection not successful it will raise an exception.
                                if (connectSuccess == false)
                                {
                                    string extraInfo = string.Empty;

                                    //Check for the exact time-out. 
                                    //One second is taken off so that a connection attempt ending just short of the timeout is still reported as timed out.
                                    if (stopwatch.ElapsedMilliseconds >= (connectionTimeout - 1) * 1000)
                                    {
                                        m_bConnectionIsTimedOut = true;
                                        extraInfo = "Connection is TimedOut. ";
                                    }
                                
                                    // The exception is caught by the handler below, which either
                                    // retries against the partner or reports LogOnFailed with this
                                    // text.
                                    throw new Exception(extraInfo + "Unable to reach INSQL/Historian server, make sure that INSQL/Historian server is Running.");
                                }
                                // The worker connection opens only after the main one succeeds,
                                // and it relies on the provider's own connect timeout.
                                m_workerConnection.Open();
                                Thread.Sleep(100);
                            }
                            finally
                            {
                                CodeAccessPermission.RevertAssert();
                            }
                        }
                    }
                    // The version is read over the new main connection. If the server list
                    // declines, or there is no list to ask, the session is closed and false is
                    // returned. If the list agrees, the ApplicationException thrown goes to the
                    // catch below, which also ends in failure.
                    if (false == IsCompatibleVersion())
                    {
                        object server = null;
                        string message = s_localizer.Format("aaServer_IncompatibleInSQLVersion", Name, RevisionNumber);
                        if (NotifyUser(aaUserNotification.IncompatibleVersion, message, ref server) != 0)
                        {
                            LogOffCommon();
                            statusMessage = message;
                            ElleLix.Diagnostics.Logger.LogTrace("IServerInterface.LogOn status: false");
                            ElleLix.Diagnostics.Logger.LogTrace("IServerInterface.LogOn status message: " + statusMessage);
                            return false;
                        }
                        else
                        {
                            throw new ApplicationException(message);
                        }
                    }

                    // Only upgrade, manage or test servers dialogs->supply server
                    // which will not open a recordset until logon is complete
                    if (m_dbCheck && !CheckForMissingObjects())
                    {
                        statusMessage = s_localizer.GetString("aaServer_MissingDatabaseObjects");
                        throw new ApplicationException(statusMessage);
                    }
                    //Creates the temporary table
                    CreateTemporaryHierarchicalTable();

                    lock (m_connectionLock)
                    {
                        GetServerTimeFromServer();
                        ExecuteNonQueryNoLock("SET QUOTED_IDENTIFIER " + (m_bQuotedIdentifier ? "ON" : "OFF"));
                    }
                }
                //Update Event Block Status of this object
                UpdateEventStorageStatus();

                // The state changes to LoggedOn here, before UpdatePartnerFromPrimaryServer runs,
                // because GetHistorianServerVersion returns 0 unless the object is logged on.
                statusMessage = s_localizer.Format("aaServer_LoggedOnMessage", MachineName, SystemVersion);
                SetState(aaServerState.LoggedOn, statusMessage);
                
                m_bAutoConnect = true;

                // A successful logon stops any pending reconnection timer. The dual flag and the
                // retry interval are then cleared, and are set again only if a partner is
                // discovered.
                DisableReconnection();
                m_bIsDualEnabled = false;
                m_reconnectInterval = ReadReconnectIntervalFromWinIni();
                UpdatePartnerFromPrimaryServer(isPartnerConfigured);

                m_iNumberOfRetries = 0;
                this.UpdateTagList();
                // Dimension colours are loaded only from servers whose major version is 22 or
                // more.
                if(IsCompatibleVersion2023())
                {
                    UpdateDimensionColor();
                 }

                return true;
            }
            catch (Exception ex)
            {
                ElleLix.Diagnostics.Logger.LogTrace("LogOn: " + ex.Message);
                // Failover happens only when waiting for the primary is off and a partner name is
                // known. Each retry calls QuickLogon against the partner, and a failed retry comes
                // back through this same handler. From a count of 0 that makes three nested
                // attempts; the fourth failure logs that both connections are lost and falls
                // through to LogOnFailed.
                if (!m_bWaitForPrimaryToRetry)
                {

                    if (!string.IsNullOrEmpty(m_PartnerForPrimayServer))
                    {
                        m_PartnerForConnectedServer = m_PartnerForPrimayServer;
                        //Since we have established that the current server on which connection is made 
                        //has partner enabled.  We are reducing the retry time.
                        m_reconnectInterval = 10;
                        m_bIsDualEnabled = true;
                        m_bIsSwitched = true;
                        statusMessage = string.Empty;
                        if (m_iNumberOfRetries < 3)
                        {
                            ++m_iNumberOfRetries;
                            ElleLix.Diagnostics.Logger.LogTrace("Attempting reconnection for " + m_iNumberOfRetries);
                            if (QuickLogon() == false)
                            {
                                statusMessage = ex.Message;
                                SetState(aaServerState.LogOnFailed, statusMessage);
                                return false;
                            }
                            else
                            {
                                return true;
                            }
                        }
                        else
                        {
                            ElleLix.Diagnostics.Logger.LogInfo(s_localizer.Format("aaBothConnectionsLost"));
                        }
                    }

                }
                
                statusMessage = ex.Message;
                SetState(aaServerState.LogOnFailed, statusMessage);

                return false;
            }
            finally
            {
                // The previous cursor is restored on every path through the SQL branch. The
                // DasLGHSWS branch returns before this try block.
                Cursor.Current = previousCursor;
            }
        }

        // This and SetRegionalLanguage run on the connect thread of LogOn; the thread that waits
        // for it holds the connection lock for them.
        private string GetSQLLanguage(int lcid)
        {
            // Maps a Windows LCID to the name in the server's syslanguages table, or an empty
            // string when the server has no row for it.
            DataView dataView = CreateDataViewNoLock("SELECT name FROM syslanguages WHERE lcid = " + lcid);
            return dataView.Count > 0 ? (string)dataView[0][0] : "";
        }

        private void SetRegionalLanguage()
        {
            // Applies the process-wide default culture to the connect thread when one is set, so
            // the LCID sent to the server matches the application. A matching server language is
            // set on the main session. Any error is only logged, so a language mismatch never
            // blocks logon.
            try
            {
                if (CultureInfo.DefaultThreadCurrentCulture != null)
                {
                    Thread.CurrentThread.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture;
                }

                CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
                string sqlLanguage = GetSQLLanguage(currentCulture.LCID);

                Diagnostics.Logger.LogInfo(String.Format(" RuntimeLanguage{0} : Current Culture Name {1} {2} {3} {4}  {5}",
                Thread.CurrentThread.ManagedThreadId,
                currentCulture.EnglishName,
                currentCulture.DisplayName,
                currentCulture.LCID,
                sqlLanguage,
                currentCulture.NativeName)
                );

                if (!String.IsNullOrEmpty(sqlLanguage))
                {
                    CreateDataViewNoLock("Set Language N'" + sqlLanguage + "'");
                }
            }
            catch (Exception e)
            {
                Diagnostics.Logger.LogWarning(e.ToString());
            }
        }

        //Update Event Block Status
        private void UpdateEventStorageStatus()
        {
            // From server 17.2 on, the RuntimeParameter EventStorageMode decides the status: a
            // non-zero number gives true, and zero or unparsable text gives false. Versions from
            // 11.6.131 up to 17.2 are always true. Older servers keep the previous value.
            if (ServerVersion >= EventStorageModeParameterVersion)
            {
                // Get Storage Mode Value From DB. If the value resolves to zero, turn this property "On.
                int sMode;
                Int32.TryParse(GetRuntimeParameter("EventStorageMode"), out sMode);
                EventBlockStorageStatus = Convert.ToBoolean(sMode);
            }
            else if (EventBlockCompatibleVersion)
            {
                // if EventStorageMode is not available, by default server version will have storage 
                // mode as event block, so if server version is greater than or equal to EventBlock 
                // compatible version then set storage mode(EventBlockStorageStatus) as True
                EventBlockStorageStatus = true;
            }
        }

        /// <summary>
        /// Creates temporary table to store the hierarchical names. TagName will be stored in another column- so there is one to one mapping.
        /// This is mainly to avoid calling the function in the join statement. - which is inefficient.
        /// By creating the temporary table, it will reduce load on the server as the data To execute the query will be already available in the table.
        /// </summary>
        private void CreateTemporaryHierarchicalTable()
        {
            // The temporary table is only created on server versions greater than or equal to 10 and less than 10.5
            // For other versions the function will be used in joins with Tags table directly.
            try
            {
                // Only servers from 10.0 up to, but not including, 10.5 get the table. Because it
                // is a # temporary table, it exists only in the main session and disappears when
                // that connection closes. The OBJECT_ID test skips creation if the table already
                // exists. Failure is logged and does not stop logon.
                if (IsServerGreaterOrEqual10AndLowerThan10Pt5)
                {
                    string commandText = "IF OBJECT_ID('tempdb..#aaAttributeData') IS NULL SELECT TagName as AttributeName, (Select HierarchicalName from dbo.faaGetHierarchicalAttributeNames(REPLACE(Tag.TagName,'_','[_]'))) as HierarchicalAttributeName " +
                    " INTO #aaAttributeData " +
                    " FROM Tag ";
                    ExecuteNonQuery(commandText);
                }
            }
            catch (Exception e)
            {
                ElleLix.Diagnostics.Logger.LogError("Failed to create temporary table for Hierarchical name query, Hiearchical name feature will not work for this Historian Server " + e.ToString());
            }
        }

        private bool IsServerGreaterOrEqual10AndLowerThan10Pt5
        {
            get
            {
                // An empty SystemVersion, or one that cannot be parsed, gives false. Parse errors
                // are logged only at trace level.
                bool isServer10Pt2 = false;
                try
                {
                    string systemVersion = SystemVersion;
                    if (!string.IsNullOrWhiteSpace(systemVersion))
                    {
                        Version serverVersion = new Version(systemVersion.Replace(",", "."));
                        if (serverVersion >= new Version("10.0.0.0") && serverVersion < new Version("10.5.0.0"))
                        {
                            isServer10Pt2 = true;
                        }
                        else
                        {
                            isServer10Pt2 = false;
                        }
                    }
                }
                catch (Exception e)
                {
                    ElleLix.Diagnostics.Logger.LogTrace("Failed to get the verion of the Historian. Error = " + e.ToString());
                }
                return isServer10Pt2;
            }
        }
        private void UpdateTagList()
        {
            if (m_serverList != null)
            {
                m_serverList.UpdateTagList(this, m_connectedServer);
            }
        }

        public void LogOff()
        {
            LogOffandDisableReconnection();
        }

        private void LogOffandDisableReconnection()
        {
            LogOffCommon();
            DisableReconnection();
        }

        /// <summary>
        /// A DasLGHSWS server only re-checks its folder and reports nothing. SQL servers clear
        /// every per-session cache under the logon/logoff lock, so a later logon re-reads the user
        /// key, time zone, offset and namespaces. Both connections are closed only when both exist;
        /// close errors are logged and the references are dropped anyway.
        /// </summary>
        private void LogOffCommon()
        {
            if (m_ServerType == aaServerType.DasLGHSWS)
            {
                if (Directory.Exists(m_UNCPath))
                {
                    m_state = aaServerState.LoggedOff;
                }
                else
                {
                    m_state = aaServerState.LogOnFailed;
                }
                return;
            }
            lock (m_LogOnLogOffLock)
            {
                m_userKey = 0;
                m_timeZoneObtained = false;
                m_timeZone = null;
                m_utcOffsetObtained = false;
                ResetNameSpace(aaGroupNameSpace.PublicNameSpace);
                ResetNameSpace(aaGroupNameSpace.PrivateNameSpace);
                // FogBugz 211998, defensive initialization
                m_bAutoConnect = false;
                // FogBugz 211998, SqlConnection.Close can try to log in (when contacting the server fails) and try to register disposable handlers while within the destructor call 
                if (m_connection != null && m_workerConnection != null)
                {
                    try
                    {
                        lock (m_connectionLock)
                        {
                            if (m_connection.State != ConnectionState.Closed)
                            {
                                m_connection.Close();
                            }
                            if (m_workerConnection.State != ConnectionState.Closed)
                            {
                                m_workerConnection.Close();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Diagnostics.Logger.LogWarning("Error in logging off: " + e.ToString());
                    }
                    m_connection = null;
                    m_workerConnection = null;
                }
            }
            // LoggedOff is reported even when nothing was connected. An HTTP connection is
            // released here without being closed, and the state is reported a second time.
            SetState(aaServerState.LoggedOff, s_localizer.GetString("aaServer_LoggedOffMessage"));
            if (null != m_sqlHttpConnection)
            {
          
                m_sqlHttpConnection = null;
                SetState(aaServerState.LoggedOff, s_localizer.GetString("aaServer_LoggedOffMessage"));

            }
        }
        
        private void DisableReconnection()
        {
            // Disposing the timer under the reconnect lock keeps it from racing with
            // EnableServerReconnection and with the re-arm in AttemptReconnection.
            lock (m_reconnectLock)
            {
                if (m_reconnectTimer != null)
                {
                    m_reconnectTimer.Dispose();
                    m_reconnectTimer = null;
                }
            }
        }
        
        // Reads the DeepNamespace setting from the registry
        private void ReadRegistryandSetDeepNamespace()
        {
            const string defaultAppSettingsRegPath = "Software\\Galleto\\ActiveFactory\\Servers";
            try
            {

                // Reads a per-server key under the local machine hive. The flag ends up false only
                // when DeepNamespace parses to 0. A missing key keeps the field's default of true,
                // a non-numeric value counts as 1, and a read error is logged and also leaves
                // true.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(string.Format(CultureInfo.InvariantCulture, "{0}\\{1}",
                                              defaultAppSettingsRegPath, ServerName), false))
                {

                    if (key != null)
                    {
                        // We are reading Keys as a string, because registry key may or may not be string.
                        int intValue = 1;
                        if (!Int32.TryParse(key.GetValue("DeepNamespace", 1).ToString(), out intValue))
                        {
                            intValue = 1;
                        }
                        deepNamespace = intValue != 0 ? true : false;

                    }
                }

            }
            catch (Exception ex)
            {
                ElleLix.Diagnostics.Logger.LogWarning("Default Deepnamespace is set. Failed to read Deepnamespace registry settings : " + ex.ToString());

            }
        }

        public void Update()
        {
            if (m_serverList != null)
            {
                m_serverList.Update(this);
            }
        }

        // this cannot remain [internal] for the GV and SI DataViewers to work properly
        public DataView CreateDataView(string commandText)
        {
            // The public entry point for main-connection queries; it takes the lock that the
            // NoLock variant expects the caller to hold.
            lock (m_connectionLock)
            {
                return CreateDataViewNoLock(commandText);
            }
            
        }

        /// <summary>
        /// connection2 is a worker connection , this method will be opening additional connection incase the primary connection is being used.
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public DataView CreateDataViewForWorker(string commandText, List<SqlParameter> param = null)
        {
           // Runs on the worker connection without the connection lock, so long queries do not
           // block other callers on the main connection.
           return CreateDataViewForWorkerOnConnection2(commandText, param);
        }

        [PermissionSet(SecurityAction.Demand, Name = "Execution")]
        [SecurityPermission(SecurityAction.Assert, ControlThread = true)]
        public DataView GetAlarmsData(ArrayList tags, DateTime startTime, DateTime endTime)
        {
            Thread thread = Thread.CurrentThread;
            CultureInfo previousCulture = thread.CurrentCulture;
            //
            // FogBugz 211998, must not be possible to cause DataView.Sort to fail through changing the time separator
            //
            CultureInfo englishCulture = new CultureInfo("en-US");
            englishCulture.DateTimeFormat.TimeSeparator = ":";
            if (previousCulture.DateTimeFormat.TimeSeparator != englishCulture.DateTimeFormat.TimeSeparator)
            {
                thread.CurrentCulture = englishCulture;
            }
            DataView dataView = null;
            try
            {
                // FogBugz 211998
                // FogBugz 236902
                List<aaTag> nonDerivedTags = (from aaTag t in tags where t.TypeAsTagType != aaTagType.DiscreteDerived select t).ToList();
                // When every tag is a derived discrete, an empty view (no columns, no rows) is
                // returned without querying the server.
                if (nonDerivedTags.Count() == 0)
                {
                    //create an empty data view object, with a table of 0 rows.
                    DataTable table = new DataTable();
                    dataView = table.DefaultView;
                    return dataView;
                }
                string sqlQueryString = string.Empty;
                // EventStroage Mode parameter was introduced after 17.1, dont use if in older version
                if (ServerVersion < EventStorageModeParameterVersion)
                {
                    sqlQueryString = GetAlarmsQueryForOlderVersion(tags, startTime, endTime);
                }
                else
                {
                    sqlQueryString = GetAlarmsQueryString(tags, startTime, endTime);
                }
                dataView = CreateDataViewForWorker(sqlQueryString);
            }
            catch (SqlException sqlEx)
            {
                // FogBugz 255540: We need this scenario only for Event Storage mode version (14.0-17.1)
                // For versions before this, History blocks is used to populate events table- so we don't need this check
                // Alarms and events are disabled on history blocks based Historian instances 
                // When we issue GetAlarmData query on blockmode server, SQL exception is raised.
                // Check if this the right server version and display proper message.
                if (EventBlockCompatibleVersion && ServerVersion < EventStorageModeParameterVersion)
                {
                    Diagnostics.Logger.LogTrace(String.Format("GetAlarmsData: Alarms/Events are disabled. Please make sure" +
                                                " Server is configured for History Blocks. {0}", sqlEx.Message));
                    EventBlockStorageStatus = false;
                    dataView = new DataTable().DefaultView;
                }
            }
            catch (ApplicationException appEx)
            {
                ElleLix.Diagnostics.Logger.LogWarning("Unable to create dataview: " + appEx.Message);
            }
            catch (Exception ex)
            {
                ElleLix.Diagnostics.Logger.LogWarning("error while getting events data " + ex.ToString());
            }
            finally
            {
                //restore the culture
                thread.CurrentCulture = previousCulture;
            }
            return dataView;
        }

        // Get the query string for Events/Alarms for Server version 17.2 and higher 
        private string GetAlarmsQueryString(ArrayList tags, DateTime startTime, DateTime endTime)
        {
            // Returns at most 101 rows. Both ends of the time range are inclusive, and only the
            // listed alarm and user-write event types are included. The quoted time literal
            // directly before "AND" separates the tokens, so no space is needed there.
            StringBuilder commandText = new StringBuilder();
            commandText.Append("SELECT TOP 101 User_Name");
            commandText.Append(", User_Account");
            commandText.Append(", Verifier_Name");
            commandText.Append(", Verifier_Account");
            commandText.Append(", Alarm_DurationMs");
            commandText.Append(", Alarm_UnAckDurationMs");
            commandText.Append(", Alarm_OriginationTime");
            commandText.Append(", Alarm_InAlarm");
            commandText.Append(", Alarm_Condition");
            commandText.Append(", Alarm_LimitString");
            commandText.Append(", Comment");
            commandText.Append(", Type");
            commandText.Append(", Severity");
            commandText.Append(", IsAlarm");
            commandText.Append(", Alarm_DurationMs");
            commandText.Append(", Alarm_Type");
            commandText.Append(", Priority");
            commandText.Append(", Alarm_ID");
            commandText.Append(", EventTimeUtc");
            commandText.Append(", Source_ProcessVariable");
            commandText.Append(", Provider_NodeName");
            commandText.Append(", ValueString");
            commandText.Append(", PreviousValueString");
            commandText.Append(", Namespace");
            commandText.Append(" FROM dbo.Events");
            commandText.Append(" WHERE EventTimeUtc >=");
            commandText.Append(aaSqlTools.SingleQuote(aaSqlTools.DateTimeToString(startTime)));
            commandText.Append(" AND EventTimeUtc <=");
            commandText.Append(aaSqlTools.SingleQuote(aaSqlTools.DateTimeToString(endTime)));
            commandText.Append("AND Source_ProcessVariable in (");
            commandText.Append(aaSqlTools.ListSourceTagNames(tags));
            commandText.Append(")");
            commandText.Append(" AND dbo.Events.Type in ('Alarm.Set' , 'Alarm.Clear',  'Alarm.Acknowledged', 'Application.Write',  'User.Write', 'User.Write.Secured',  'User.Write.Verified' )");
            return commandText.ToString();
        }

        // Get the query string for Events/Alarms for Server version 14.0-17.1
        private string GetAlarmsQueryForOlderVersion(ArrayList tags, DateTime startTime, DateTime endTime)
        {
            StringBuilder commandText = new StringBuilder();
            commandText.Append("SELECT TOP 101 User_Name");
            commandText.Append(", User_Account");
            commandText.Append(", Verifier_Name");
            commandText.Append(", Verifier_Account");
            commandText.Append(", Alarm_DurationMs");
            commandText.Append(", Alarm_UnAckDurationMs");
            commandText.Append(", Alarm_OriginationTime");
            commandText.Append(", Alarm_InAlarm");
            commandText.Append(", Alarm_Condition");
            commandText.Append(", Alarm_LimitString");
            commandText.Append(", Comment");
            commandText.Append(", Type");
            commandText.Append(", Severity");
            commandText.Append(", IsAlarm");
            commandText.Append(", Alarm_DurationMs");
            commandText.Append(", Alarm_Type");
            commandText.Append(", Priority");
            commandText.Append(", Alarm_ID");
            commandText.Append(", EventTimeUtc");
            commandText.Append(", Source_ProcessVariable");
            commandText.Append(", Provider_NodeName");
            commandText.Append(", ValueString");
            commandText.Append(", PreviousValueString");
            // A constant empty Namespace column keeps this result's shape identical to the
            // 17.2-and-later query.
            commandText.Append(", '' as Namespace");
            commandText.Append(" FROM dbo.Events");
            commandText.Append(" WHERE EventTimeUtc >=");
            commandText.Append(aaSqlTools.SingleQuote(aaSqlTools.DateTimeToString(startTime)));
            commandText.Append(" AND EventTimeUtc <=");
            commandText.Append(aaSqlTools.SingleQuote(aaSqlTools.DateTimeToString(endTime)));
            commandText.Append("AND Source_ProcessVariable in (");
            commandText.Append(aaSqlTools.ListSourceTagNames(tags));
            commandText.Append(")");
            commandText.Append(" AND dbo.Events.Type in ('Alarm.Set' , 'Alarm.Clear',  'Alarm.Acknowledged', 'Application.Write',  'User.Write', 'User.Write.Secured',  'User.Write.Verified' )");
            return commandText.ToString();
        }

        [PermissionSet(SecurityAction.Demand, Name = "Execution")]
        [SecurityPermission(SecurityAction.Assert, ControlThread = true)]
        public DataView GetProcessData(ArrayList tags, aaRetrievalOptions options, DateTime startTime, DateTime endTime)
        {
            Thread thread = Thread.CurrentThread;
            CultureInfo previousCulture = thread.CurrentCulture;
            //
            // FogBugz 211998, must not be possible to cause DataView.Sort to fail through changing the time separator
            //
            CultureInfo englishCulture = new CultureInfo("en-US");
            englishCulture.DateTimeFormat.TimeSeparator = ":";
            if (previousCulture.DateTimeFormat.TimeSeparator != englishCulture.DateTimeFormat.TimeSeparator)
            {
                thread.CurrentCulture = englishCulture;
            }
            try
            {
                // Retrieval is delegated to the options object, and null options return null. The
                // culture switch matches GetAlarmsData and is undone in the finally block.
                if (! object.Equals(options, null))
                {
                    return options.GetProcessData(this, tags, startTime, endTime);
                }
                return null;
            }
            finally
            {
                thread.CurrentCulture = previousCulture;
            }
        }

        public DataView GetAnnotations(
            IEnumerable tags,
            IEnumerable ignoredTags,
            DateTime startTime,
            DateTime endTime,
            bool publicUser,
            bool allUsers)
        {
            // The user key and the query run under one lock hold, so both use the same main
            // session.
            lock (m_connectionLock)
            {
                int userKey = GetUserKeyNoLock();
                string commandText = aaSqlTools.GetAnnotationsQueryString(this, tags, ignoredTags, startTime, endTime, publicUser, allUsers, userKey);
                return CreateDataViewNoLock(commandText);
            }
        }

        public int AddAnnotation(aaTag tag, DateTime startTime, bool publicUser, string content)
        {
            // A null tag returns -1 without calling the server. A public annotation passes
            // @UserKey=0. Otherwise the procedure's default user key applies. The time is
            // converted from UTC with FromUTC before it is sent. The return value of the procedure
            // comes back through the final SELECT.
            if (object.Equals(tag, null))
            {
                return -1;
            }
            return ExecuteSingleIntValueCommand(
                "DECLARE @res int EXEC @res="
                + s_annotationInsertSP
                + (publicUser ? " @UserKey=0, " : " ")
                + "@TagName=" + aaSqlTools.SingleQuote(tag.Name)
                + ", @Content=" + aaSqlTools.SingleQuote(content)
                + ", @DateTime=" + aaSqlTools.SingleQuote(aaSqlTools.DateTimeToString(FromUTC(startTime)))
                + ", @Value=-10000"
                + " SELECT idReturned=@res");
        }

        public void UpdateAnnotation(int key, aaTag tag, DateTime when, bool bPublic, string content)
        {
            if (object.Equals(tag, null))
            {
                return;
            }
            int rowsUpdated = 0;
            rowsUpdated = ExecuteNonQuery(
                "EXEC " + s_annotationUpdateSP
                + " @AnnotationKey= " + key.ToString()
                + (bPublic ? ", @UserKey=0, " : ", ")
                + "@TagName=" + aaSqlTools.SingleQuote(tag.Name)
                + ", @Content=" + aaSqlTools.SingleQuote(content)
                + ", @DateTime=" + aaSqlTools.SingleQuote(aaSqlTools.DateTimeToString(FromUTC(when)))
                + ", @Value=-10000"
            );
            // SqlCommand reports the rows affected by the procedure, so anything other than
            // exactly one updated row throws. A procedure that returns -1 would therefore also
            // throw.
            if (1 != rowsUpdated)
            {
                throw new ApplicationException(s_localizer.Format("aaServer_UnexpectedNumberOfRowsUpdated", rowsUpdated));
            }
        }

        public void RemoveAnnotation(int key)
        {
            int rowsDeleted = 0;
            rowsDeleted = ExecuteNonQuery(
                "EXEC " + s_annotationDeleteSP
                + " @AnnotationKey= " + key.ToString()
            );
            // Only a count of zero throws, so a multi-row delete or a -1 count is accepted.
            if (0 == rowsDeleted)
            {
                throw new ApplicationException(s_localizer.Format("aaServer_UnexpectedNumberOfRowsDeleted", rowsDeleted));
            }
        }

        public DataView GetAlarmLimitContexts()
        {
            return CreateDataView("SELECT ContextKey, Description FROM Context");
        }

        public DataView GetAlarmLimits(ICollection tags, int contextKey)
        {
            // Returns only the checked limits for the given context, each joined with its limit
            // name and its analog tag's engineering unit.
            return CreateDataView(
                   "SELECT l.TagName, ln.Name, l.Value, Unit, l.LimitType FROM Limit l JOIN LimitName ln ON l.LimitNameKey=ln.LimitNameKey "
                + "JOIN AnalogTag at ON at.TagName = l.TagName "
                + "JOIN EngineeringUnit eu ON at.EUKey = eu.EUKey "
                + "WHERE  l.TagName IN (" + aaSqlTools.ListTagNames(tags) + ") AND Checked = 1 AND ContextKey = "
                + contextKey.ToString()
            );
        }

        public DataView GetSnapshotTags(aaTag eventTag, int tagType)
        {
            string commandText = String.Empty;
            if (object.Equals(eventTag, null))
            {
                return null;
            }

            // From major version 10, each row also carries a hierarchical name, computed per tag
            // and falling back to the tag name when there is none.
            if (IsVersion10Pt2OrHigher)
            {
                commandText =
                    "SELECT Tag.TagName, " + HierachicalNameQuery + ", Tag.Description FROM Tag, SnapshotTag "
                    + "WHERE EventTagName in (" + aaSqlTools.SingleQuote(eventTag.Name) + ") "
                    + "AND Tag.TagName = SnapshotTag.TagName AND Tag.TagType = " + tagType.ToString();
            }
            else
            {
                commandText =
                    "SELECT Tag.TagName, Tag.Description FROM Tag, SnapshotTag "
                    + "WHERE EventTagName in (" + aaSqlTools.SingleQuote(eventTag.Name) + ") "
                    + "AND Tag.TagName = SnapshotTag.TagName AND Tag.TagType = " + tagType.ToString();
            }
            return CreateDataView(commandText);
        }

        public DataView GetIOServerComputers()
        {
            return CreateDataView("SELECT DISTINCT ComputerName FROM " + m_databaseName + "..IOServer");
        }

        /// <summary>
        /// Returns a list of the storage nodes that we know about from the storage node table
        /// </summary>
        /// <returns></returns>
        public DataView GetStorageNodeComputers()
        {
            return CreateDataView("SELECT DISTINCT ComputerName FROM " + m_databaseName + "..StorageNode");
        }

        public void RefreshServerTime()
        {
            // FogBugz 213552
            lock (m_connectionLock)
            {
                // FogBugz 214005
                if (LoggedOn == false)
                {
                    return;
                }

                try
                {
                    GetServerTimeFromServer();
                }
                catch (Exception)
                {
                }
            }
        }

        public void UpdateSimServerTime(DateTime serverTime)
        {
            // FogBugz 213552
            lock (m_connectionLock)
            {
                // FogBugz 214005
                if (LoggedOn == false)
                {
                    return;
                }

                try
                {
                    m_tickCountOfLastServerTime = Environment.TickCount;
                    m_latestServerTime = serverTime;
                    
                }
                catch (Exception)
                {
                }
            }
        }
        
        public int[] CountTags(ICollection tags)
        {
            // The results are indexed by aaTagGetMask, so slot 6 is never written and stays 0, and
            // the derived-discrete count is always 0. An empty collection returns all zeros
            // without a query. A null collection counts every tag. Elements must be strings, or
            // the foreach cast throws.
            int[] results = new int[8];
            StringBuilder tagsAsList = new StringBuilder();
            if (null != tags)
            {
                if (0 == tags.Count)
                {
                    Array.Clear(results, 0, 6);
                    return results;
                }
                foreach (string tag in tags)
                {
                    if (0 < tagsAsList.Length)
                    {
                        tagsAsList.Append(',');
                    }
                    tagsAsList.Append(aaSqlTools.SingleQuote(tag));
                }
            }
            DataRowView dataRow = CreateDataView(
                "SELECT Total=COUNT(*)"
                + ", Analogs=COUNT(CASE TagType WHEN 1 THEN 1 ELSE NULL END)"
                + ", Discretes=COUNT(CASE TagType WHEN 2 THEN 1 ELSE NULL END)"
                + ", Strings=COUNT(CASE TagType WHEN 3 THEN 1 ELSE NULL END)"
                + ", Events=COUNT(CASE TagType WHEN 5 THEN 1 ELSE NULL END)"
                + ", AnalogSummary=COUNT(CASE TagType WHEN 7 THEN 1 ELSE NULL END)"
                + " FROM Tag"
                + (0 < tagsAsList.Length ? " WHERE TagName IN (" + tagsAsList + ")" : "")
            )[0];
            results[(int)aaTagGetMask.TotalCount] = (int)dataRow["Total"];
            results[(int)aaTagGetMask.AnalogCount] = (int)dataRow["Analogs"];
            results[(int)aaTagGetMask.DiscreteCount] = (int)dataRow["Discretes"];
            results[(int)aaTagGetMask.StringCount] = (int)dataRow["Strings"];
            results[(int)aaTagGetMask.DiscreteDerivedCount] = 0;
            results[(int)aaTagGetMask.EventCount] = (int)dataRow["Events"];
            results[(int)aaTagGetMask.AnalogSummaryCount] = (int)dataRow["AnalogSummary"];
            return results;
        }

        public System.Collections.Generic.List<string> GetSameDimensionEnggUnits(string inputEngineeringUnit)
        {
            List<string> lstEngineeringUnits = new List<string>();

            try
            {
                // Returns units with the same dimension only when logged on, given a non-empty
                // unit, on server 20.1 or later. Errors are logged at trace level, and every
                // failure or skip returns an empty list.
                if (LoggedOn && (!string.IsNullOrEmpty(inputEngineeringUnit)))
                {
                    //Engineering Unit conversions are supported only for Versions post-2020 R1. 
                    //So return empty value if version is older than that.
                    if (this.IsVersion20Major1MinorOrHigher)
                    {
                        string commandString = "EXEC dbo.aaEngineeringUnitSelectSameDimension " + aaSqlTools.SingleQuote(inputEngineeringUnit);
                        DataView dataView = CreateDataView(commandString);
                        if (dataView != null && dataView.Count > 0)
                        {
                            foreach (DataRowView drv in dataView)
                            {
                                lstEngineeringUnits.Add((string)drv["Unit"]);
                            }
                        }

                    }
                }
            }
            catch (Exception e)
            {
                Diagnostics.Logger.LogTrace("Exception occured while retrieving the Engg. Units: " + e.Message);
            }
            return lstEngineeringUnits;
        }

        /// <summary>
        /// Runs during LogOn after the connection lock has been released, using the NoLock query.
        /// Keys come from column 0 and colours from column 2, and rows without a colour are
        /// skipped. A duplicate key makes Dictionary.Add throw, and LogOn's handler turns that into
        /// a failed logon.
        /// </summary>
        private void UpdateDimensionColor()
        {
            string commandString = "EXEC dbo.aaGetUnitDimensionColor";
            DataView dataView = CreateDataViewNoLock(commandString);
            
            if (dataView != null && dataView.Count > 0)
            {
                dimColorList.Clear();
                foreach (DataRowView drv in dataView)
                {
                    string strCol = drv[2] is DBNull ? string.Empty : Convert.ToString(drv[2]);
                    if (!string.IsNullOrEmpty(strCol))
                    {
                        dimColorList.Add((string)drv[0], PrepareColor(strCol));                        
                    }
                }
            }            
        }

        private Color PrepareColor(string strColor)
        {
            // The colour text is a decimal integer whose low byte is red. On a little-endian
            // machine, 255 gives pure red and 65280 gives pure green. Alpha is always 255, and
            // non-numeric text throws FormatException.
            Byte[] byt = BitConverter.GetBytes(Convert.ToInt32(strColor));                       
            return Color.FromArgb(255,byt[0], byt[1], byt[2]);
        }


        public bool SummaryDataAvailable
            (
                DateTime startTime,
                DateTime endTime,
                string tagName,
                int summaryFrequency
            )
        {
            if (string.IsNullOrEmpty(tagName))
            {
                return false;
            }
            // Note: summary detail is stored in UTC
            // build request string
            StringBuilder request = new StringBuilder();
            ArrayList timeRanges = null;
            StringBuilder tagNameAsList = new StringBuilder();
            tagNameAsList.Append(aaSqlTools.SingleQuote(tagName));
            // BuildTimeRanges splits the request at each offset change, so one SELECT TOP 1 is
            // built per range and the SELECTs are joined with UNION. A span across a
            // daylight-saving change gives two subqueries. Any returned row means summary data
            // exists.
            BuildTimeRanges(ref timeRanges, startTime, endTime);
            foreach (aaTimeZoneRange timeRange in timeRanges)
            {
                if (0 < request.Length)
                {
                    request.Append(" UNION ");
                }
                request.Append("SELECT TOP ").Append(1).Append(" ")
                    .Append(aaSqlTools.UtcDateTimeColumn(timeRange.Offset, "DateTime", "SummaryDate")).Append(", ")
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
                    .Append("AND SumDateDuration=").Append(summaryFrequency)
                    .Append(" AND stl.TagName IN (")
                    .Append(tagNameAsList)
                    .Append(") AND SummaryDate>='")
                    .Append(aaSqlTools.DateTimeToString(timeRange.Start)).Append("' AND SummaryDate<'")
                    .Append(aaSqlTools.DateTimeToString(timeRange.End)).Append('\'');
            }
            if (0 == request.Length)
            {
                return false;
            }

            DataView result;

            result = CreateDataView(request.ToString());
            if (null != result)
            {
                if (1 <= result.Count)
                {
                    return true;
                }
            }
            return false;
        }
        public string TestDatabase()
        {
            // Counts the marooned tags in both namespaces, for diagnostic output.
            return "Public marooned tags: " + aaGroup.CountMaroonedTags(this, aaGroupNameSpace.PublicNameSpace).ToString()
                + " Private marooned tags: " + aaGroup.CountMaroonedTags(this, aaGroupNameSpace.PrivateNameSpace).ToString();
        }
        /// <summary>
        /// Returns the value stored in the systemparameter for license server and returns it.
        /// </summary>
        /// <returns></returns>
        public string GetLicenseServer()
        {
            string licenseServer = string.Empty;

            // The license server parameter is read only while logged on; otherwise the result is
            // empty.
            if (LoggedOn)
            {
                licenseServer = GetSystemParameter("LicenseServer");
            }

            return licenseServer;
        }

        public string RestrictedPath
        {
            get
            {
                return m_StartPathWhenRestricted;
            }
            set
            {
                // Only the exact empty string is ignored; null passes the test and is stored.
                if (value != "")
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

        public bool LogOnNoDBCheck(out string statusMessage)
        {
            // Turns primary persistence off and logs on without the missing-object check or the
            // failover reset that the public LogOn performs.
            m_bIsPrimaryPersist = false;
            return LogOn(out statusMessage, m_connectionTimeout, false);
        }

        public void TriggerStateNotification()
        {
            if (m_serverList != null)
            {
                // Re-sends the current state with an empty message, so listeners can refresh
                // without a real state change.
                m_serverList.ReportServerStateChange(this, m_state, DateTime.Now, "");
            }
        }

        public Color GetDimensionColor(string dimension, string unit)
        {
            Color color = Color.Empty;
            // Looks up the colour by unit only. The result is Color.Empty when no colour is known,
            // including when the server is older than major version 22 and no colours were loaded.
            if (dimColorList.ContainsKey(unit))
            {
                color = dimColorList[unit];
            }
            return color;
        }

        #endregion Public Methods

        #region Internal methods
        internal SqlConnection Connection
        {
            get
            {
                return m_connection;
            }
        }

        /// <summary>
        /// Code outside this class that calls NoLock members must hold this object. The lock is
        /// re-entrant, so the public locked members can still be called while it is held.
        /// </summary>
        public object ConnectionLock
        {
            get
            {
                return m_connectionLock;
            }
        }

        public string CreateCursorNoLock(string sqlQuery)
        {
            // The instance counter makes names such as CRSR1 and CRSR2 unique per instance. The
            // GLOBAL cursor lives in the main session until it is deallocated, so the expected
            // order is create, open, fetch, close, then deallocate, all while the lock is held.
            string cursorName = "CRSR" + ++m_cursorSerialNumber;
            ExecuteNonQueryNoLock(
                "DECLARE " + cursorName + " CURSOR GLOBAL SCROLL READ_ONLY FOR "
                + sqlQuery);
            return cursorName;
        }

        public void OpenCursorNoLock(string cursorName)
        {
            if (!object.Equals(cursorName, null))
            {
                // FogBugz 211998
                ExecuteNonQueryNoLock("OPEN " + cursorName);
            }
        }

        public void CloseCursor(string cursorName)
        {
            if (!object.Equals(cursorName, null))
            {
                ExecuteNonQuery("CLOSE " + cursorName);
            }
        }

        public void DeallocateCursor(string cursorName)
        {
            if (!object.Equals(cursorName, null))
            {
                ExecuteNonQuery("DEALLOCATE " + cursorName);
            }
        }

        internal string ExecuteSingleStringValueCommand(string commandText)
        {
            lock (m_connectionLock)
            {
                // Returns the first cell of the first row, or an empty string when there is no
                // row. A non-string value or DBNull makes the cast throw InvalidCastException.
                DataView dataView = CreateDataViewNoLock(commandText);
                if (dataView.Count > 0)
                {
                    return (string)dataView[0][0];
                }
                return "";
            }
        }

        internal string ExecuteSingleStringValueCommand(string commandText, bool ignoreZeroRowCountException)
        {
            lock (m_connectionLock)
            {
                // The zero-row flag reaches only the HTTP connection; the SqlClient path runs the
                // plain query.
                DataView dataView = CreateDataViewNoLock(commandText, ignoreZeroRowCountException);
                if (dataView != null && dataView.Count > 0)
                {
                    return (string)dataView[0][0];
                }
                return String.Empty;
            }
        }

        internal int ExecuteSingleIntValueCommand(string commandText)
        {
            lock (m_connectionLock)
            {
                return ExecuteSingleIntValueCommandNoLock(commandText);
            }
        }

        public int ExecuteSingleIntValueCommandNoLock(string commandText)
        {
            // Casts the first cell of the first row to int. An empty result throws
            // IndexOutOfRangeException from the DataView indexer.
            return (int)CreateDataViewNoLock(commandText)[0][0];
        }

        internal void AppendGroups(List<IGroup> groups, aaGroupNameSpace nameSpace, int parentNameKey)
        {
            // FogBugz 211998
            lock (m_connectionLock)
            {
                int userKey = 0;
                if (aaGroupNameSpace.PrivateNameSpace == nameSpace)
                {
                    userKey = GetUserKeyNoLock();
                }

                foreach (DataRowView dataView in GetNameSpaceNoLock(nameSpace).FindRows(parentNameKey))
                {
                    groups.Add(new aaGroup(this, (string)dataView["Name"], (int)dataView["PKey"],
                        nameSpace, parentNameKey, userKey, (int)dataView["Type"]));
                }
            }
        }

        internal DataView GetNameSpaceNoLock(aaGroupNameSpace groupNameSpace)
        {
            // if HTTP then add the Create part to the command, else obviously do not add
            string createPreamble = (this.UseHttp ? "CREATE TABLE #temporary(Type int, Name NVARCHAR(255), PKey int, ParentKey int) INSERT INTO #temporary EXECUTE {0}  SELECT * FROM #temporary" : "EXECUTE {0}" );

            if (aaGroupNameSpace.PublicNameSpace == groupNameSpace)
            {
                if (null == m_publicNameSpace)
                {
                    // FogBugz 211998
                    m_publicNameSpace = CreateDataViewNoLock(string.Format(CultureInfo.InvariantCulture, createPreamble, "ww_PublicNSSelect"));
                    m_publicNameSpace.Sort = "ParentKey";
                }
                return m_publicNameSpace;
            }
            else if (aaGroupNameSpace.PrivateNameSpace == groupNameSpace)
            {
                if (null == m_privateNameSpace)
                {
                    // FogBugz 211998
                    m_privateNameSpace = CreateDataViewNoLock(string.Format(CultureInfo.InvariantCulture, createPreamble,"ww_PrivateNSSelect"));
                    m_privateNameSpace.Sort = "ParentKey";
                }
                return m_privateNameSpace;
            }

            Trace.Fail("This cannot happen, either a public or a private namespace must be chosen");
            return null;
        }

        private void ResetNameSpace(aaGroupNameSpace groupNameSpace)
        {
            // Disposes the cached view so the next GetNameSpaceNoLock call queries the server
            // again.
            if (aaGroupNameSpace.PublicNameSpace == groupNameSpace && null != m_publicNameSpace)
            {
                m_publicNameSpace.Dispose();
                m_publicNameSpace = null;
            }
            else if (aaGroupNameSpace.PrivateNameSpace == groupNameSpace && null != m_privateNameSpace)
            {
                m_privateNameSpace.Dispose();
                m_privateNameSpace = null;
            }
        }

        public void CreateXml(XmlDocument doc, XmlElement element)
        {
            // Writes the attributes that the XML constructor reads, under the same names. Server
            // types map back to 0–3. PERSIST_PRIMARY is written only alongside a partner. The
            // password is stored only when it is retained.
            aaXmlTools node = new aaXmlTools(doc, element);
            node.AddNewAttribute("NAME", m_name);
            if (!string.IsNullOrEmpty(m_PartnerForPrimayServer))
            {
                ElleLix.Diagnostics.Logger.LogTrace("Saving Partner :" + m_PartnerForPrimayServer + " to Primary : " + m_name);

                XmlElement childElement = node.AddChild("partner");
                childElement.SetAttribute("NAME", m_PartnerForPrimayServer);
                node.AddNewAttribute("PERSIST_PRIMARY", m_bIsPrimaryPersist ? "TRUE" : "FALSE");
            }
            int server_type = 1;
            switch (m_ServerType)
            {
                case aaServerType.AppServer:
                    server_type = 0;
                    break;
                case aaServerType.Default:
                    server_type = 1;
                    break;
                case aaServerType.Unknown:
                    server_type = 2;
                    break;
                case aaServerType.DasLGHSWS:
                    server_type = 3;
                    break;
            }
            node.AddNewAttribute("SERVER_TYPE", server_type);

            if (m_ServerType == aaServerType.DasLGHSWS)
            {
                node.AddNewAttribute("UNC_PATH", m_UNCPath);
            }
            else
            {
                node.AddNewAttribute("TRUSTED_CONNECTION", m_trustedConnection);
                node.AddNewAttribute("LOGIN_ID", m_username);
                node.AddNewAttribute("RETAIN_PASSWORD", m_retainPassword);
                if (m_retainPassword)
                {
                    node.AddNewPasswordAttribute("PASSWORD", m_password, true);
                }
                node.AddNewAttribute("CONNECTION_TIMEOUT", m_connectionTimeout);
                node.AddNewAttribute("QUERY_TIMEOUT", m_queryTimeout);
                node.AddNewAttribute("DOMAIN", m_domain);
                node.AddNewAttribute("USE_HTTP", m_useHttp);
                node.AddNewAttribute("VIRTUAL_DIRECTORY_NAME", m_virtualDirectoryName);
                node.AddNewAttribute("BASEURLADDRESS", m_baseAddress);
            }
        }
        /// <summary>
        /// Reads the win.ini for the reconnection interval value in seconds.
        /// Non existent value or a invalid value will result
        /// in a default value being used.
        /// </summary>
        /// <returns>The reconnection interval in seconds. default or from the win.ini.</returns>
        private static int ReadReconnectIntervalFromWinIni()
        {
            // GetProfileString reads the HistClient section of win.ini into a six-character
            // buffer, so at most five digits fit, and the default "120" also counts as a read.
            // Only 1–9999 is accepted: "0" or "10000" fall back to 120, and "abc" logs a format
            // warning before falling back.
            StringBuilder timeout = new StringBuilder(6);
            if (NativeMethods.GetProfileString("HistClient", "RECONNECTION_INTERVAL_SECS", m_defaultReconnectInterval.ToString(CultureInfo.CurrentCulture), timeout, (uint)timeout.Capacity) >= 1)
            {
                int timeoutValue;
                string timeoutAsString = timeout.ToString();
                if (int.TryParse(timeoutAsString, out timeoutValue))
                {

                    // the value <= 0 is definitely an error.
                    // FogBugz ID: 226241
                    // reconnection every two minutes is a lot, but a reasonable high upper bound for this value is 
                    // hard to define, we simply choose 9999 seconds as this.
                    if(timeoutValue>=1 && timeoutValue<=9999)
                    {
                        ElleLix.Diagnostics.Logger.LogTrace(String.Format(CultureInfo.CurrentCulture, "RECONNECTION_INTERVAL_SECS value is set to {0} seconds",timeoutValue));
                        return timeoutValue;

                    }

                }
                else
                {
                    ElleLix.Diagnostics.Logger.LogWarning(String.Format(CultureInfo.CurrentCulture, "RECONNECTION_INTERVAL_SECS value specified is {0}. It could not be read due to format error", timeoutAsString));   
                }
            }
            ElleLix.Diagnostics.Logger.LogTrace(String.Format(CultureInfo.CurrentCulture, "RECONNECTION_INTERVAL_SECS value is defaulting to {0} seconds", m_defaultReconnectInterval));
            return m_defaultReconnectInterval;
        }

        internal static bool IsLGHTypeServer(XmlElement element)
        {
            
            // Uses the same SERVER_TYPE mapping as the XML constructor. Only 3 is an LGH server,
            // and a missing or unknown value counts as Default.
            int server_type = new aaXmlTools(element).IntAttribute("SERVER_TYPE", 1);
            aaServerType type = aaServerType.Default;
            switch (server_type)
            {
                case 0: type = aaServerType.AppServer; break;
                case 1: type = aaServerType.Default; break;
                case 2: type = aaServerType.Unknown; break;
                case 3: type = aaServerType.DasLGHSWS; break;
                default: type = aaServerType.Default; break;
            }
            if (type == aaServerType.DasLGHSWS)
            {
                return true;
            }
            return false;
        }

        public void SetServerList(IServersInterface serverList)
        {
            // The cast throws InvalidCastException for any other implementation of the interface;
            // null detaches the list.
            m_serverList = (aaServers)serverList;
        }

        public void BuildTimeRanges(ref ArrayList timeRanges, DateTime startTime, DateTime endTime)
        {
            // A list passed in is left untouched. When the server time zone is known, the span is
            // split into ranges per offset. Otherwise a single range uses the current UTC offset.
            if (null == timeRanges)
            {
                aaTimeZone timeZone = TimeZone;
                if (null != timeZone)
                {
                    timeRanges = timeZone.ConvertToRanges(startTime, endTime);
                }
                else
                {
                    timeRanges = new ArrayList();
                    timeRanges.Add(new aaTimeZoneRange(UTCOffset, startTime, endTime));
                }
            }
        }

        #endregion Internal methods

        #region Private methods

        private DateTime FromUTC(DateTime utc)
        {
            // Uses the server's time zone rules when they are known; otherwise it adds the fixed
            // offset. For example, with offset -300, 12:00 UTC becomes 07:00.
            aaTimeZone timeZone = TimeZone;
            if (null != timeZone)
            {
                return timeZone.FromUtc(utc);
            }
            return utc.AddMinutes(UTCOffset);
        }

        private void SetState(aaServerState state, string message)
        {
            // The state field is set first, so listeners that read State see the new value.
            m_state = state;
            if (null != m_serverList)
            {
                m_serverList.ReportServerStateChange(this, state, DateTime.Now, message);
            }
        }

        private int GetUserKeyNoLock()
        {
            // A key of 0 means not yet fetched, so a failed lookup, which is logged, is retried on
            // the next call. Major version 9 and above use faaUser_ID, which returns an int. Older
            // servers use USER_ID, which is read back as a short.
            if (0 == m_userKey)
            {
                try
                {
                    int majorVersion = Convert.ToInt32(GetSystemVersionParts()[0], CultureInfo.InvariantCulture);

                    DataView dataView = null;

                    Thread.Sleep(100);

                    if (9 <= majorVersion)
                    {
                        dataView = CreateDataViewNoLock("SELECT userKey=dbo.faaUser_ID()");
                        m_userKey = (int)dataView[0][0];
                    }
                    else
                    {
                        dataView = CreateDataViewNoLock("SELECT userKey=USER_ID()");
                        m_userKey = (short)dataView[0][0];
                    }
                    Thread.Sleep(100);

                }
                catch (Exception ex)
                {
                    ElleLix.Diagnostics.Logger.LogWarning("Error getting user key with no lock: " + ex.ToString());
                }
            }
            return m_userKey;
        }

        [PermissionSet(SecurityAction.Demand, Name = "Execution")]
        // Note: any call to this function must already hold the connection lock
        public DataView CreateDataViewNoLock(string commandText)
        {
            // Over HTTP every command gets the database and quoted-identifier preamble, so it runs
            // with the same settings as the SqlClient session.
            if (UseHttp)
            {
                return m_sqlHttpConnection.ExecuteSQL(PreambleForHttp() + commandText, false);
            }
            return GetDataWithNoLock(commandText);
        }

        [PermissionSet(SecurityAction.Demand, Name = "Execution")]
        // Note: Any call to this function should already hold the connection lock
        private DataView GetDataWithNoLock(string commandText)
        {
            // Throws ApplicationException unless the main connection exists and is open. The
            // DataTable is filled without accepting changes or raising load notifications, and its
            // default view is returned.
            if (m_connection == null || ConnectionState.Open != m_connection.State)
            {
                throw new ApplicationException(s_localizer.Format("aaServer_ServerMustBeLoggedOnFirst", commandText));
            }
            using (SqlDataAdapter dataAdapter = new SqlDataAdapter(commandText, m_connection))
            {
                permSetUnrestriced.Assert();
                try
                {
                    dataAdapter.AcceptChangesDuringFill = false;
                    dataAdapter.SelectCommand.CommandTimeout = QueryTimeout;
                    DataTable dataTable = new DataTable();
                    dataTable.BeginLoadData();
                    dataAdapter.Fill(dataTable);
                    dataTable.EndLoadData();
                    return dataTable.DefaultView;
                }
                catch (Exception ex)
                {
                    // The failure is logged, and a connection check is started on the thread pool
                    // so the exception reaches the caller without waiting for any logoff. The
                    // check may log off and start reconnection.
                    ElleLix.Diagnostics.Logger.LogWarning("CreateDataViewNoLock: Exception occurred while creating dataview for command = " + commandText + "/n Error = " + ex.ToString());
                    Task.Factory.StartNew(() => CheckForClosed());
                    throw ex;
                }
                finally
                {
                    CodeAccessPermission.RevertAssert();
                }
            }
        }

        /// <summary>
        /// Test if a string contains any character that is not representable using the ANSI character set of the database (CP1252).
        /// </summary>
        /// <remarks>
        /// Note that Char.MaxValue is 65535 and CP1252 is a byte based encoding (byte values are 0 to 255).
        /// </remarks>
        public bool ContainsUnicodeCharacter(string input)
        {
            // Any character above 255 counts as Unicode: "Tänk" (ä is 228) gives false, and any
            // CJK text gives true. A null input throws ArgumentNullException.
            return input.Any(c => c > (char)255);
        }

        [PermissionSet(SecurityAction.Demand, Name = "Execution")]
        // Note: any call to this function, must already hold the connection lock
        private DataView CreateDataViewNoLock(string commandText, bool ignoreZeroRowCountException)
        {
            if (UseHttp)
            {
                return m_sqlHttpConnection.ExecuteSQL(PreambleForHttp() + commandText, ignoreZeroRowCountException);
            }
            return GetDataWithNoLock(commandText);
        }


        [PermissionSet(SecurityAction.Demand, Name = "Execution")]
        public DataView CreateDataViewForWorkerOnConnection2(string commandText, List<SqlParameter> param = null)
        {

            if (UseHttp)
            {
                // Over HTTP, the parameters are forwarded as given. Over SqlClient, the worker
                // connection must exist, or ApplicationException is thrown.
                return m_sqlHttpConnection.ExecuteSQL(PreambleForHttp() + commandText, false, param);
            }
            // FogBugz 233282 Server must be logged on until this operations returns
            // Unfortunately, the lock proves detrimental if a lengthy event/alarm query takes place...
            if (m_workerConnection == null)
            {
                throw new ApplicationException(s_localizer.Format("aaServer_ServerMustBeLoggedOnFirst", commandText));
            }
            try
            {       // whole thing must be in this try-finally for the permission to have effect...
                // The logon/logoff lock keeps LogOn and LogOff from replacing the worker
                // connection during the query. A long query therefore delays both.
                lock (m_LogOnLogOffLock)
                {
                    using (SqlDataAdapter dataAdapter = new SqlDataAdapter(commandText, m_workerConnection))
                    {
                        permSetUnrestricedWorker.Assert();
                        dataAdapter.AcceptChangesDuringFill = false;
                        dataAdapter.SelectCommand.CommandTimeout = QueryTimeout;

                        // Only the first parameter is used. If it is within the single-byte range,
                        // it is bound as a VarChar parameter. Otherwise the last 11 characters of
                        // the command text are removed and an N'' literal is appended with single
                        // quotes doubled, so a value of 温度'1 is sent as N'温度''1'.
                        if ((null != param) && (param.Count > 0))
                        {
                            if(!ContainsUnicodeCharacter(param[0].Value.ToString()))
                            {
                                dataAdapter.SelectCommand = new SqlCommand(commandText, m_workerConnection);
                                dataAdapter.SelectCommand.CommandType = CommandType.Text;
                                dataAdapter.SelectCommand.Parameters.Add(param[0].ParameterName, System.Data.SqlDbType.VarChar).Value = param[0].Value;
                            }
                            //task ref # 15490 this handles the tag name and description containing non ascii characters
                            //we are escaping any single quote we find in the strings. 
                            else
                            {
                                if (null != commandText)
                                {
                                    commandText = commandText.Substring(0, commandText.Length - 11);
                                    string paramValue = param[0].Value.ToString().Replace("'", "''");
                                    commandText += "N'" + paramValue + "'";
                                    dataAdapter.SelectCommand = new SqlCommand(commandText, m_workerConnection);
                                }
                                else
                                    Diagnostics.Logger.LogWarning("Query execution failed for: " + param[0].Value.ToString());

                            }

                        }

                        DataTable dataTable = new DataTable();
                        dataTable.BeginLoadData();
                        dataAdapter.Fill(dataTable);
                        dataTable.EndLoadData();
                        return dataTable.DefaultView;
                    }
                }
            }
            catch (SqlException sqlEx)
            {
                // if we have already received a sql exception then the connection is still open
                throw sqlEx;
                
            }
            catch (Exception ex)
            {
                CheckForWorkerConnection();
                if (m_workerConnection == null || ConnectionState.Open != m_workerConnection.State)
                {
                    throw new ApplicationException(s_localizer.Format("aaServer_ServerMustBeLoggedOnFirst", commandText));
                }
                throw ex;
            }
            finally
            {
                CodeAccessPermission.RevertAssert();
            }
        }

        public int ExecuteNonQuery(string commandText)
        {
            // Returns the provider's affected-row count, and runs under the connection lock like
            // every other main-session command.
            lock (m_connectionLock)
            {
                return ExecuteNonQueryNoLock(commandText);
            }
        }

        [PermissionSet(SecurityAction.Demand, Name = "Execution")]
        internal int ExecuteNonQueryNoLock(string commandText)
        {
            permSetUnrestriced.Assert();
            try
            {
                // HTTP commands get the preamble. SqlClient commands run on the main connection
                // with the query timeout. Any failure, including a null connection, starts a
                // connection check in the background and is rethrown.
                if (UseHttp)
                {
                    return m_sqlHttpConnection.ExecuteNonQuery(PreambleForHttp() + commandText);
                }
                using (SqlCommand command = m_connection.CreateCommand())
                {
                    command.CommandTimeout = QueryTimeout;
                    command.CommandText = commandText;
                    return command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Task.Factory.StartNew(() => CheckForClosed());
                throw ex;
            }
            finally
            {
                CodeAccessPermission.RevertAssert();
            }
        }

        internal int ExecuteNonQueryNoLock(string commandText, SqlParameter[] sqlParameterList)
        {
            permSetUnrestriced.Assert();
            try
            {
                // The parameter array applies only to SqlClient; the HTTP path sends the command
                // text alone.
                if (UseHttp)
                {
                    return m_sqlHttpConnection.ExecuteNonQuery(PreambleForHttp() + commandText);
                }
                using (SqlCommand command = new SqlCommand(commandText, m_connection))
                {
                    command.CommandTimeout = QueryTimeout;
                    if (sqlParameterList != null && sqlParameterList.Length > 0)
                        command.Parameters.AddRange(sqlParameterList);
                    return command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Task.Factory.StartNew(() => CheckForClosed());
                throw ex;
            }
            finally
            {
                CodeAccessPermission.RevertAssert();
            }
        }

        private void ExecuteRawSQL(string commandText)
        {
            // Blank text is ignored. Script batches run as given, and over HTTP they are sent raw
            // without the preamble.
            if (string.IsNullOrWhiteSpace(commandText))
                return;

            permSetUnrestriced.Assert();
            try
            {
                if (UseHttp)
                {
                    m_sqlHttpConnection.ExecuteRawSQL(commandText);   //UseHttp mode does not have a concept of input parameters
                    return;
                }
                else
                {
                    using (SqlCommand command = m_connection.CreateCommand())
                    {
                        command.CommandTimeout = QueryTimeout;
                        command.CommandText = commandText;
                        command.ExecuteNonQuery();
                    }
                }

            }
            catch (Exception ex)
            {
                Task.Factory.StartNew(() => CheckForClosed());
                throw ex;
            }
            finally
            {
                CodeAccessPermission.RevertAssert();
            }
        }

        private void CheckForClosed()
        {
            // Acts only when the state is still LoggedOn but the main connection is not open.
            // LogOff disposes any timer, so auto-connect is turned back on and a fresh
            // reconnection timer is started.
            if (LoggedOn && m_connection != null && m_connection.State != ConnectionState.Open)       // FogBugz 235173 & 232728
            {
                string serverName = Name;
                if (m_bIsDualEnabled)
                {
                    serverName = m_connectedServer;
                }
                ElleLix.Diagnostics.Logger.LogInfo("Logging off " + serverName + " because connection closed");
                // logs off and initiates server re-connection(either on primary or on partner depending on switched condition)
                LogOff();
                //Since the last attempt was the primary, lets start it again for the partner
                m_bAutoConnect = true;
                EnableServerReconnection();
            }
        }
        private void CheckForWorkerConnection()
        {
            // Same steps as CheckForClosed, but triggered by the worker connection.
            if (LoggedOn && m_workerConnection.State != ConnectionState.Open)       // FogBugz 235173 & 232728
            {
                string serverName = Name;
                if (m_bIsDualEnabled)
                {
                    serverName = m_connectedServer;
                }
                ElleLix.Diagnostics.Logger.LogInfo("Logging off " + serverName + " because connection closed");
                // logs off and initiates server re-connection(either on primary or on partner depending on switched condition)
                LogOff();
                //Since the last attempt was the primary, lets start it again for the partner
                m_bAutoConnect = true;
                EnableServerReconnection();
            }
        }

        private void EnableServerReconnection()
        {
            lock (m_reconnectLock)
            {
                string serverName = Name;
                if (m_bIsDualEnabled)
                {
                    serverName = m_connectedServer;
                }
                // The timer fires once, after the interval, and AttemptReconnection re-arms it
                // after each failure: 120 seconds by default, 10 seconds in dual mode. A timer
                // that already exists is left alone, so repeated failures never stack timers.
                if (null == m_reconnectTimer)
                {
                    TimerCallback callback = new TimerCallback(AttemptReconnection);
                    m_reconnectTimer = new System.Threading.Timer(callback, null, m_reconnectInterval * 1000, 0);
                    ElleLix.Diagnostics.Logger.LogInfo("Connection to Server " + serverName + " is lost. Reconnections will be attempted every " + m_reconnectInterval + " seconds.");
                }
                else
                {
                    ElleLix.Diagnostics.Logger.LogTrace("Connection to Server " + serverName + " is lost. But there is already a reconnect logic in place.");
                }
            }
        }

        private void AttemptReconnection(object data)
        {
            // In dual mode, if the configured name differs from the target, the primary was lost
            // and the switched flag is set. Otherwise the partner was lost and the flag is
            // cleared. The connection string still targets the partner, because dual mode remains
            // on until a logon succeeds. After three attempts "both lost" is logged, but retries
            // continue.
            if (m_bIsDualEnabled && (!string.IsNullOrEmpty(m_PartnerForConnectedServer)))
            {
                if (!string.Equals(this.Name, m_PartnerForConnectedServer))
                {
                    ElleLix.Diagnostics.Logger.LogInfo(s_localizer.Format("aaPrimaryConnectionLost", Name, m_PartnerForConnectedServer));
                    m_bIsSwitched = true;
                }
                else
                {
                    ElleLix.Diagnostics.Logger.LogInfo(s_localizer.Format("aaPartnerConnectionLost", Name, m_PartnerForPrimayServer));
                    m_bIsSwitched = false;
                }

                ++m_iNumberOfRetries;
                if (m_iNumberOfRetries > 3)
                {
                    ElleLix.Diagnostics.Logger.LogInfo(s_localizer.Format("aaBothConnectionsLost"));
                }
            }
            else
            {
                string serverName = string.Empty;
                try
                {
                    serverName = this.ServerName;
                }
                catch
                {
                }

                ElleLix.Diagnostics.Logger.LogInfo("Connection to Server '" + serverName + "' was lost. Attempting reconnection.");
            }
            // A failure re-arms the timer, which LogOn's internal logoff leaves in place. A
            // success has already disposed the timer inside LogOn, and the tag list is pushed
            // again with the server actually connected.
            if (QuickLogon() == false)
            {
                lock (m_reconnectLock)
                {
                    if (null != m_reconnectTimer)
                    {
                        m_reconnectTimer.Change(m_reconnectInterval * 1000, 0);
                    }
                }
            }
            else
            {
                ElleLix.Diagnostics.Logger.LogTrace("Connection to Server " + this.MachineName + " succeeded. Attempt to connect will stop.");
                m_serverList.UpdateTagList(this, m_connectedServer);
            }
        }

        private string PreambleForHttp()
        {
            // With Database set to MyDb and quoted identifiers on, the prefix is "USE MyDb SET
            // QUOTED_IDENTIFIER ON ", followed directly by the command.
            StringBuilder command = new StringBuilder();
            command.Append("USE ").Append(Database).Append(" ");
            command.Append("SET QUOTED_IDENTIFIER ").Append(QuotedIdentifier ? "ON" : "OFF").Append(" ");
            return command.ToString();
        }

        private string TimeZoneRegistryNameNoLock
        {
            get
            {
                string timeZoneRegistryName = string.Empty;
                Thread.Sleep(100);
                // Reads StandardName from the server's registry. T-SQL SUBSTRING with start 0 and
                // length 11 returns the first ten characters, exactly the length of '@tzres.dll'.
                // A resource reference leads to TimeZoneKeyName, which is looked up by
                // RegistryName to return the TimeZone column. Otherwise the RegistryName of the
                // matching TimeZone is returned from runtime.dbo.
                string commandString = string.Format(CultureInfo.InvariantCulture, "DECLARE @standardName nvarchar(128) "
                    + "EXEC master..xp_regread 'HKEY_LOCAL_MACHINE', '{0}', 'StandardName', @standardName OUTPUT "
                    + "IF (LOWER(SUBSTRING(@standardName, 0, 11)) = '@tzres.dll')"
                    + "  BEGIN"
                    + "   EXEC master..xp_regread "
                    + "    'HKEY_LOCAL_MACHINE', '{0}', 'TimeZoneKeyName', @standardName"
                    + "    OUTPUT SELECT TimeZone FROM TimeZone WHERE RegistryName=@standardName"
                    + "  END ELSE (SELECT RegistryName FROM runtime.dbo.TimeZone WHERE TimeZone=@standardName)"
                    , aaTimeZone.TimeZoneInformationRegistryPath
                );            
                DataView dataView = CreateDataViewNoLock(commandString);
                if (dataView.Count > 0)
                {
                    timeZoneRegistryName = dataView[0][0].ToString();
                }
                Thread.Sleep(100);
                return timeZoneRegistryName;
            }
        }



        private string GetSystemParameter(string name)
        {
            // The cast to nvarchar(max) returns any stored value type as text. A missing row gives
            // an empty string, and a NULL value throws in the string cast.
            return ExecuteSingleStringValueCommand("SELECT v=CAST(Value AS nvarchar(max)) FROM " + m_databaseName + "..SystemParameter WHERE Name = " + aaSqlTools.SingleQuote(name));
        }

        private string GetRuntimeParameter(string name)
        {
            return ExecuteSingleStringValueCommand("SELECT v=CAST(Value AS nvarchar(max)) FROM " + m_databaseName + "..RuntimeParameter WHERE Name = " + aaSqlTools.SingleQuote(name));
        }


        private string[] GetSystemVersionParts()
        {
            // Splits SystemVersion on commas only; "9,0,1003,0" gives four parts.
            return SystemVersion.Split(new char[] { ',' });
        }

        private string CreateConnectionString(int connectionTimeout)
        {
            // We take this concept of timeout at the higher call stack as po below. 
            // Timing out of 15 seconds is needed because, of the VCI share where the IDASHistoryInterface opens 
            // connections to each server registered. And at the end of this connction open attempt 
            // it fires a query to the server to get missing objects so the actual content can be used for moving forward 
            // in opening the connection for each server to which the call is made.
            string partnerName = this.m_name;
            // The data source is the configured name, with the Port property appended when it is
            // positive ("HOST" with 1444 gives "HOST,1444"). In dual mode the partner name
            // replaces it. The choice is recorded as the connected server for logging and tag-list
            // updates.
            if (m_iPort > 0)
            {
               partnerName = this.m_name + "," + m_iPort;
            }
            if (m_bIsDualEnabled)
            {
                partnerName = m_PartnerForConnectedServer;
            }
            m_connectedServer = partnerName;
            SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder();
            connectionStringBuilder.ApplicationName = m_serverList != null ? m_serverList.ApplicationName : aaUtilities.GetProductName();
            connectionStringBuilder.DataSource = partnerName;
            connectionStringBuilder.ConnectTimeout = connectionTimeout;
            connectionStringBuilder.InitialCatalog = m_databaseName;
            connectionStringBuilder.PersistSecurityInfo = m_retainPassword;
            connectionStringBuilder.Enlist = false;
            // Pooling is off, so closing a connection ends its physical session together with its
            // temporary tables, cursors and language setting. MARS allows several result sets on
            // one connection. Credentials for SQL logins are passed through SqlCredential, not
            // through this string.
            connectionStringBuilder.Pooling = false;
            connectionStringBuilder.Encrypt = true;
            if (m_trustedConnection)
            {
                connectionStringBuilder.IntegratedSecurity = true;
            }
            else
            {
                connectionStringBuilder.IntegratedSecurity = false;
            }
            connectionStringBuilder.MultipleActiveResultSets = true;
            return connectionStringBuilder.ConnectionString;
        }

        private void GetServerTimeFromServer()
        {
            // Stores the server's UTC time and the local tick count together, so ServerTime can
            // extrapolate from this point. The caller holds the connection lock.
            DateTime utcNow = (DateTime)CreateDataViewNoLock("SELECT UtcDate=Getutcdate()")[0][0];
            m_tickCountOfLastServerTime = Environment.TickCount;
            m_latestServerTime = utcNow;
        }

        private bool GetMissedObjects(ref List<string> missedobjects)
        {
            missedobjects.Clear();
            // One round trip: a single SELECT returns OBJECT_ID for every required name, as
            // columns DatabaseObject0 to DatabaseObjectN. A NULL column marks a missing object.
            // The backward scan fills the list in reverse order. The result is true only when
            // nothing is missing.
            StringBuilder selectCommand = new StringBuilder(512);
            selectCommand.Append("SELECT ");
            int index = 0;
            while (index < databaseObjects.Length)
            {
                if (0 != index)
                {
                    selectCommand.Append(",");
                }
                selectCommand.Append("DatabaseObject").Append(index).Append("=OBJECT_ID(")
                    .Append(aaSqlTools.SingleQuote(databaseObjects[index])).Append(")");
                ++index;
            }
            Thread.Sleep(100);
            DataView dataView = CreateDataViewNoLock(selectCommand.ToString());
            Thread.Sleep(100);
            DataRowView dataRow = dataView[0];
            while (0 <= --index)
            {
                if (DBNull.Value.Equals(dataRow[index]))
                {
                    missedobjects.Add(databaseObjects[index]);
                }
            }
            return 0 == missedobjects.Count;
        }

        private bool LoadEmbeddedSQLScript(string objectName, ref string data)
        {
            try
            {
                // The resource name is the embedded script folder plus objectName plus ".sql".
                // When no such resource exists, the null stream makes the reader throw; the error
                // is logged and the method reports false with empty data.
                string selectScriptName = "ElleLix.HistClient.Database.Server.SQLScripts." + objectName + ".sql";
                Assembly execAssembly = Assembly.GetExecutingAssembly();
                using (Stream stream = execAssembly.GetManifestResourceStream(selectScriptName))
                {
                    StreamReader reader = new StreamReader(stream);
                    data = reader.ReadToEnd();
                    return true;
                }
            }
            catch (Exception e)
            {
                ElleLix.Diagnostics.Logger.LogError(s_localizer.Format("UI_ServNotificatioMsg", e.Message));
            }
            data = string.Empty;
            return false;
            }

        private void ExecuteEmbeddedScript(string scriptData)
        {
            string[] scriptlets = null;
            if (scriptData != null)
            {
                // Every occurrence of the upper-case letters GO splits the script into separately
                // run batches. A failing batch is logged and the remaining batches still run.
                scriptlets = scriptData.Replace("GO", ((char)1).ToString()).Split(new char[] { (char)1 });
            }
            foreach (string scriptlet in scriptlets)
            {
                try
                {
                    Thread.Sleep(100);
                    ExecuteRawSQL(scriptlet.Trim());
                    Thread.Sleep(100);
                }
                catch (Exception e)
                {   // because we are replacing only missing objects, we crash when replacing an existing object (i.e., functions)
                    // so, we will just report unexpected exceptions...
                    string executeEmbeddedScriptFormat = "ExecuteEmbeddedScript: {0}{1}{0}while executing:{0}{2}";
                    Diagnostics.Logger.LogTrace(String.Format(CultureInfo.InvariantCulture, executeEmbeddedScriptFormat, Environment.NewLine, e.Message, scriptlet.Trim()));
                }
            }
        }

        private void LoadAndExecuteMissingObject(string missingObject)
        {
            string scriptData = string.Empty;
            LoadEmbeddedSQLScript(missingObject, ref scriptData);
            if (!string.IsNullOrEmpty(scriptData))
            {
                ExecuteEmbeddedScript(scriptData);
            }
        }

        private bool CheckForMissingObjects()
        {
            object data = null;
            string message = s_localizer.GetString("aaServer_MissingDatabaseObjects");
            List<string> missedObjects = new List<string>();
            // Repeats until nothing is missing and the schema version is current. Missing objects
            // are created from embedded scripts, followed by the general script. If the fix does
            // not hold, the user is asked: 1 (declined) gives false, -1 (nobody to ask) gives true
            // and logon continues, and 0 expects an aaServer with admin credentials in data.
            while (!GetMissedObjects(ref missedObjects) || !IsSchemaCurrentOrHigher())
            {
                if (missedObjects.Count > 0)
                {
                    foreach (string missedObject in missedObjects)
                    {
                        ElleLix.Diagnostics.Logger.LogTrace(string.Format("Creating the missing Object: {0}", missedObject));
                        LoadAndExecuteMissingObject(missedObject);
                    }
                    LoadAndExecuteMissingObject("Misscellanous");
                }

                if (GetMissedObjects(ref missedObjects) && UpdateSchema())
                {
                    break;
                }

                int answer = NotifyUser(aaUserNotification.MissingDatabaseObjects, message, ref data);
                if (1 == answer)
                {
                    return false;
                }
                if (-1 == answer)
                {
                    return true;
                }

                // log on with the supplied credentials so the missing objects can be created
                aaServer adminServer = data as aaServer;
                // The owning list is moved to the admin server so its logon is reported there,
                // while this object is detached. The admin LogOn performs the missing-object check
                // with its own rights. Then the list is moved back, the admin session is closed,
                // and the loop checks again.
                adminServer.m_serverList = m_serverList;
                m_serverList = null;
                string statusMessage;
                bool loggedOn = adminServer.LogOn(out statusMessage);
                m_serverList = adminServer.m_serverList;
                adminServer.m_serverList = null;
                adminServer.LogOff();
                if (!loggedOn)
                {
                    return false;
                }
            }
            return true;
        }

        private bool UpdateSchema()
        {
            if (IsSchemaCurrentOrHigher())
            {
                return true;
            }
            try
            {
                Thread.Sleep(100);
                // Setting the refresh flag before the update makes the next SchemaVersion read go
                // to the server. The result comes from a fresh comparison, so a failed update,
                // which is logged, returns false.
                m_updateSchemaVersion = true;
                ExecuteNonQuery("UPDATE SystemParameter SET Value = " + aaSqlTools.SingleQuote(EXPECTEDSCHEMAVERSION)
                    + " WHERE Name = " + aaSqlTools.SingleQuote(SCHEMAVERSIONVARIABLENAME));
                Thread.Sleep(100);
            }
            catch (Exception ex)
            {
                ElleLix.Diagnostics.Logger.LogWarning("UpdateSchema: " + ex.Message);
            }
            return IsSchemaCurrentOrHigher();
        }

        private bool IsSchemaCurrentOrHigher()
        {
            Thread.Sleep(100);
            // Compares as strings, not numbers: with the expected value "6", "7" passes, "5" fails
            // and an empty version fails.
            bool isCurrent = SchemaVersion.CompareTo(EXPECTEDSCHEMAVERSION) >= 0;
            Thread.Sleep(100);
            return isCurrent;
        }

        private bool IsCompatibleVersion()
        {
            try
            {
                // Accepts any major version of 8 or more; the minor part only has to parse.
                // "7,5,100,0" fails, and a version that cannot be parsed is logged and fails.
                string[] parts = GetSystemVersionParts();
                int majorVersion = Convert.ToInt32(parts[0], CultureInfo.InvariantCulture);
                int minorVersion = Convert.ToInt32(parts[1], CultureInfo.InvariantCulture);
                return majorVersion >= 8 && minorVersion >= 0;
            }
            catch (Exception ex)
            {
                ElleLix.Diagnostics.Logger.LogWarning("Error checking compatible version: " + ex.ToString());
            }
            return false;
        }

        private bool IsCompatibleVersion2023()
        {
            try
            {
                // Accepts any major version of 22 or more; this gates the dimension colour load
                // during logon.
                string[] parts = GetSystemVersionParts();
                int majorVersion = Convert.ToInt32(parts[0], CultureInfo.InvariantCulture);
                int minorVersion = Convert.ToInt32(parts[1], CultureInfo.InvariantCulture);
                return majorVersion >= 22 && minorVersion >= 0;
            }
            catch (Exception ex)
            {
                ElleLix.Diagnostics.Logger.LogWarning("Error checking compatible version for 2023: " + ex.ToString());
            }
            return false;
        }

        // Returns 0 when the user agreed, 1 when the user declined and -1 when there is nobody to ask
        private int NotifyUser(aaUserNotification notification, string message, ref object data)
        {
            if (m_serverList != null)
            {
                // The data argument also carries results back from the handler;
                // CheckForMissingObjects uses it to receive an admin server.
                return m_serverList.NotifyUser(this, notification, message, ref data) ? 0 : 1;
            }
            return -1;
        }

        [ComRegisterFunction]
        private static void ComRegister(Type t)
        {
            // Called during COM registration and unregistration; both delegate to aaCOMInterop.
            aaCOMInterop.ComRegister(t, false);
        }

        [ComUnregisterFunction]
        private static void ComUnregister(Type t)
        {
            aaCOMInterop.ComUnregister(t);
        }

        private string GetHistServerPartner()
        {
            string partnerName = string.Empty;
            try
            {
                // Takes the first cell of the procedure's result and tolerates zero rows. Errors
                // are logged as warnings and give an empty name, which keeps dual mode off.
                partnerName = ExecuteSingleStringValueCommand("EXEC aaGetHistorianPartners", true);
            }
            catch (Exception ex)
            {
                ElleLix.Diagnostics.Logger.LogWarning(ex.ToString());
            }
            return partnerName;
        }

        private int GetHistorianServerVersion()
        {
            // Uses the part before the first comma of HistorianVersion: "11,2,0,0" gives 11. Not
            // logged on, an empty value or an unparsable value gives 0, which is below the partner
            // threshold of 11.
            int historyIndex = 0;
            if (LoggedOn)
            {
                string historianVersion = GetSystemParameter("HistorianVersion");
                if (!string.IsNullOrEmpty(historianVersion))
                {
                    int firstComma = historianVersion.IndexOf(",");
                    if (firstComma > 0)
                    {
                        historianVersion = historianVersion.Substring(0, firstComma);
                    }
                    if (!int.TryParse(historianVersion, out historyIndex))
                    {
                        historyIndex = 0;
                    }
                }
            }
            return historyIndex;
        }

        /// <summary>
        /// The schema version that UpdateSchema writes and IsSchemaCurrentOrHigher compares
        /// against, stored under the SystemParameter name on the next line.
        /// </summary>
        public static readonly string EXPECTEDSCHEMAVERSION = "6";
        public static readonly string SCHEMAVERSIONVARIABLENAME = "aaHistClientSchemaVersion";
        /// <summary>
        /// These procedure names appear in both the annotation SQL and databaseObjects, so a
        /// missing procedure is re-created at logon.
        /// </summary>
        public static readonly string s_annotationInsertSP = "aaAnnotationInsert";
        public static readonly string s_annotationUpdateSP = "aaAnnotationUpdate";
        public static readonly string s_annotationDeleteSP = "aaAnnotationDelete";

        private static aaLocalizer s_localizer = aaLocalizer.GetLocalizer("ElleLix.HistClient.Database.Localization");

        /// <summary>
        /// [_] is the T-SQL LIKE notation for a literal underscore. ISNULL returns the plain tag
        /// name when the function yields no hierarchical name.
        /// </summary>
        internal static readonly string HierachicalNameQuery = "ISNULL((Select HierarchicalName from dbo.faaGetHierarchicalAttributeNames(REPLACE(Tag.TagName,'_','[_]'))),Tag.TagName) as HierarchicalName";
        private static readonly string commaSeparator = ",";
        private static readonly string backslashSeperator = "\\";

        // Min server version with event blocks enabled
        // 11.6.131.0  = 17.1 MR -> min version with event block enabled
        // 14.0.0.0    = 17.2    -> min version in which event storagemode implemented
        // 12.4.2.0    = 18.0001 -> event block based server in 2018
        // 8.4.0.0     = ARCH 2014 Update 1
        // 8.0.3078    = ARCH 2014
        private static readonly Version EventBlockServerVersion = new Version(11, 6, 131, 0);
        /// <summary>
        /// From this version on, EventStorageMode is read and the alarm query includes the
        /// Namespace column.
        /// </summary>
        private static readonly Version EventStorageModeParameterVersion = new Version(17, 2);

        #endregion Private methods

        /// <summary>
        /// Asserted around SqlClient work and reverted in each finally block. The worker path
        /// asserts its own instance.
        /// </summary>
        private static CodeAccessPermission permSetUnrestriced = new SqlClientPermission(PermissionState.Unrestricted);
        private static CodeAccessPermission permSetUnrestricedWorker = new SqlClientPermission(PermissionState.Unrestricted);

        /// <summary>
        /// The owning collection that receives state changes, tag-list updates and user prompts. A
        /// null value silences every notification.
        /// </summary>
        private aaServers m_serverList;
        /// <summary>
        /// The main session carries all locked queries, cursors and temporary tables; the worker
        /// connection carries long worker queries under the logon/logoff lock.
        /// </summary>
        private SqlConnection m_connection;
        private SqlConnection m_workerConnection;
        private string m_name;
        private string m_databaseName;
        private bool m_trustedConnection;
        private string m_username;
        private SecureString m_password;
        private string m_domain;
        private bool m_useHttp;
        private aaSqlHttpConnection m_sqlHttpConnection;
        private string m_virtualDirectoryName;
        private string m_baseAddress;
        private string m_StartPathWhenRestricted;
        private aaGroup m_RestGroupNode;
        private bool m_bRestrictedMode;
        private bool m_bGroupFound;
        private bool m_retainPassword;
        private int m_connectionTimeout;
        private int m_queryTimeout;
        private aaServerState m_state;
        private bool m_bAutoConnect;
        private int m_cursorSerialNumber = 0;
        /// <summary>
        /// Guards the main connection and its caches. Every NoLock member expects the caller to
        /// hold it.
        /// </summary>
        private object m_connectionLock;
        /// <summary>
        /// Serialises logon, logoff and worker queries, so connections are never replaced while one
        /// of them is in use.
        /// </summary>
        private object m_LogOnLogOffLock;
        /// <summary>
        /// 0 means not yet fetched. LogOffCommon resets it so each session reads its own key.
        /// </summary>
        private int m_userKey;
        private aaTimeZone m_timeZone;
        private bool m_timeZoneObtained;
        private int m_utcOffset;
        private bool m_utcOffsetObtained;
        private string m_systemVersion;
        private Version m_ServerVersion = null;
        private string m_schemaVersion = string.Empty;
        private bool m_updateSchemaVersion = false;
        private bool m_bQuotedIdentifier = true;
        /// <summary>
        /// Together with m_latestServerTime, forms the base from which ServerTime extrapolates
        /// using local ticks.
        /// </summary>
        private int m_tickCountOfLastServerTime;
        //FogBugz:241629 
        //Need a data field that the server time can be calculated off . Since we are using the tick count as the start point.
        //Hence local server time retrieved from database and again need to be initialized.
        private DateTime m_latestServerTime;
        private DataView m_publicNameSpace = null;
        private DataView m_privateNameSpace = null;
        /// <summary>
        /// A one-shot timer, null when no reconnection is pending. It is created, re-armed and
        /// disposed only under m_reconnectLock.
        /// </summary>
        private System.Threading.Timer m_reconnectTimer = null;
        private object m_reconnectLock = new object();
        /// <summary>
        /// Seconds between reconnection attempts: read from win.ini at each logon, and set to 10
        /// once a partner is known.
        /// </summary>
        private int m_reconnectInterval;
        private aaServerType m_ServerType = aaServerType.Default;
        private int m_iMajorVersion = 0;
        private int m_iMinorVersion = 0;
        const int m_defaultReconnectInterval = 120; // reconnect interval in seconds
        private int m_iServerIsCaseSensitive = -1; // -1: unknown; 0: is case-insensitive (UCS-2 or CS_AS); 1: is case sensitive (CS_AI,...)
        private Boolean m_bCredentialsSet = false;
        private string m_UNCPath = string.Empty;
        /// <summary>
        /// The failover target, upper-cased and carrying the primary's instance and port.
        /// CreateConnectionString uses it while dual mode is on.
        /// </summary>
        private string m_PartnerForConnectedServer = string.Empty;
        private bool m_bIsDualEnabled = false;
        private int m_iHistorianServerVersion = 0;
        private string m_primaryServerMachineName = string.Empty;
        /// <summary>
        /// The partner configured for this primary, or discovered from it. The XML is saved with
        /// this name, and a failed logon fails over to it.
        /// </summary>
        private string m_PartnerForPrimayServer = string.Empty;
        /// <summary>
        /// Counts failover and reconnection attempts. The public logon entry points and every
        /// successful logon reset it to 0, and LogOn retries while it is below 3.
        /// </summary>
        private int m_iNumberOfRetries = 0;

        /// <summary>
        /// Stores persistent state of the Switch
        /// </summary>
        private bool m_bIsPrimaryPersist = true;
        /// <summary>
        /// True while connected, or connecting, through the partner. While it is set,
        /// GetPartnerServerName skips reloading the partner from the list and
        /// UpdatePartnerFromPrimaryServer writes nothing back.
        /// </summary>
        private bool m_bIsSwitched = false;

        /// <summary>
        /// This represents the server on which reconnection logic is running. In primary, this would be the machine name,
        /// in partner, this would be the partner machine name. So that in case both primaries are disconnected, we don't show misleading messages.
        /// </summary>
        private string m_connectedServer = string.Empty;
        private int m_iPort = 0;

        private bool m_bConnectionIsTimedOut = false;

        /// <summary>
        /// When there is an ambiguous time in the Primary releases upon a Restart, we are trying to make the server wait for the primary to retrieve. 
        /// Setting this flag to false , we make the call wait allow that.
        /// </summary>
        private bool m_bWaitForPrimaryToRetry = true;

        private const string s_historianVersion = "23.1.0.0";

        /// <summary>
        /// Remembers the last missing-object setting, so QuickLogon retries behave like the logon
        /// that preceded them.
        /// </summary>
        private bool m_dbCheck = true;

        /// <summary>
        /// Indexes into the array returned by CountTags; value 6 is unused, so that slot stays 0.
        /// </summary>
        enum aaTagGetMask
        {
            TotalCount = 0,
            AnalogCount = 1,
            DiscreteCount = 2,
            StringCount = 3,
            DiscreteDerivedCount = 4,
            EventCount = 5,
            AnalogSummaryCount = 7
        }

        /// <summary>
        /// Caches the IsVersion10Pt2OrHigher result for the life of the instance; LogOff does not
        /// reset it.
        /// </summary>
        private bool serverVersionRetrieved = false;
        private bool isVersion10Pt2OrHigher = false;
        /// <summary>
        /// The position of each name matches the DatabaseObjectN column index in GetMissedObjects.
        /// Each name is also the embedded script used to create that object.
        /// </summary>
        private string[] databaseObjects = new string[] {
            s_annotationInsertSP,
            s_annotationDeleteSP,
            s_annotationUpdateSP,
            "aaAnnotationRetrieve",
            "aaAnnotationSelect",
            "aaDiscreteTimeInState",
            "aaHistClientReport",
        "aaHistClientReportsFolder",
            "aaHistClientReportSite",
            "aaManualTagInsert",
            "aaManualTagSingleValueInsert",
            "aaSummaryDetail",
            "aaSysjobExists",
            "aaAddJob",
            "faaPublicNameKeySelect",
            "faaPrivateNameKeySelect"
        };
        private bool deepNamespace = true;
        /// <summary>
        /// Maps a unit name to its display colour. It is refilled at each logon on servers of major
        /// version 22 or later, and read by GetDimensionColor.
        /// </summary>
        private Dictionary<string, Color> dimColorList = new Dictionary<string, Color>();


    }
}
