/*
 * Keeps a COM-visible, name-keyed collection of history server objects and mirrors it into a
 * servers.xml file under the application data path. The constructor reads the file through
 * AddServer, with m_readingList set so that reading never writes back. After that, each successful
 * AddServer, Add, Update and Remove rewrites only the serverList element that matches
 * m_persistenceKey, while holding the list lock. The public events are raised after that lock is
 * released. Separate helpers read and edit partner entries directly in the file, and
 * DisposeServersCollection logs off all servers and drops the list.
 */
using System;

using System.IO;

using System.Xml;

using System.Collections;

using System.ComponentModel;

using System.Runtime.InteropServices;

using System.Data.SqlClient;

using System.Windows.Forms;

using System.Security;

using System.Security.Permissions;

using System.Globalization;

using ElleLix.HistClient.Util;

using ElleLix.Diagnostics;



namespace ElleLix.HistClient.Database

{



	/// <summary>

	/// Summary description for aaServers.

	/// </summary>

	[

	Serializable,

	Guid("276C763D-E2C9-43bf-B97E-2FF18E41AEA6"), ComVisible(true),

	ProgId("ElleLix.HistClient.Database.aaServers"),

	ComSourceInterfaces(typeof(IServersEvents)),

	ClassInterface(ClassInterfaceType.AutoDispatch)

	]

	public class aaServers : IServersInterface, ICollection, IEnumerable, IDisposable

	{

		/// <summary>
		/// Maps each server's trimmed, invariant upper-cased name to the server, so lookups ignore
		/// case and surrounding blanks. SortedList keeps key order for Items, ItemByIndex and
		/// enumeration, and the same object is the lock and the SyncRoot.
		/// </summary>
		private SortedList					m_servers;



		/// <summary>
		/// Chooses which serverList element in the file belongs to this collection: null matches
		/// the list with no KEY attribute, otherwise the list whose KEY equals this value.
		/// </summary>
		private string						m_persistenceKey;

		/// <summary>
		/// Null turns persistence off, and then WriteListToFile and AddPartner return without
		/// touching the file.
		/// </summary>
		private string						m_persistenceFileName;



		/// <summary>
		/// Created on the first TimeZones get.
		/// </summary>
		private aaTimeZoneList				m_timeZones;



		private string						m_applicationName;  // Used for custom, e.g. "HistorianClient1" in place of "HistorianClient"

		private bool						m_enableInTouchHistory; // Option to disable InTouch history

		private bool						m_readingList; // Set while ReadListFromFile adds the servers it reads



		//Auth Authentication Token

		[NonSerialized]

		private SecureString				m_strAuthenticationToken;

		/// <summary>
		/// Like the token, it is left out of serialization and is reached only through SetEntitled
		/// and GetEntitled.
		/// </summary>
		[NonSerialized]

		private bool						m_bEntitled;
		#region static ctor

		/// <summary>
		/// One localizer shared by all instances for exception and log texts.
		/// </summary>
		private static aaLocalizer s_localizer = aaLocalizer.GetLocalizer("ElleLix.HistClient.Database.Localization");

		#endregion



		#region Constructors/Destructors

		/// <summary>
		/// Persists to the file with no key, and LGH-type entries read from the file are skipped.
		/// </summary>
		public aaServers() : this(true)

		{}



		/// <summary>
		/// Uses the list with no KEY attribute.
		/// </summary>
		public aaServers(bool bPersistToFile, bool enableInTouchHistory) : this(null, bPersistToFile, enableInTouchHistory)

		{ }



		public aaServers(string persistenceKey) : this(persistenceKey, true) {}



		public aaServers(bool bPersistToFile) : this(null, bPersistToFile)

		{}



		private aaServers(string persistenceKey, bool bPersistToFile) : this(persistenceKey, bPersistToFile, false)

		{ }



		/// <summary>
		/// All public constructors end here.
		/// </summary>
		private aaServers(string persistenceKey, bool bPersistToFile, bool enableInTouchHistory)

		{

			m_enableInTouchHistory = enableInTouchHistory;



			// Must exist before ReadListFromFile, because each entry read is added to it.
			m_servers				= new SortedList();



			if (bPersistToFile)

			{

				m_persistenceKey	= persistenceKey;



				try

				{

					// If this call throws, the path stays null and the collection behaves as
					// unpersisted.
					m_persistenceFileName = aaXmlTools.ApplicationDataPath(null, "servers.xml");



					// Each server read goes through AddServer, which does not write the file while
					// it is read, so entries skipped or failing to load stay in it. Any failure
					// leaves the list with whatever was read so far, and no exception leaves the
					// constructor.
					ReadListFromFile();

				}

				catch

				{

				}

			}

			else

			{

				// Without a file name, nothing is read now or written later.
				m_persistenceKey	= null;

				m_persistenceFileName = null;

			}

		}


		/// <summary>
		/// Re-reads the file on each call rather than using the in-memory list. It returns the
		/// partner NAME of the first server entry whose NAME equals primaryServerName, within the
		/// serverList that matches m_persistenceKey. Null means no file path, no match, no partner
		/// element, or any exception on the way.
		/// </summary>
		internal string	GetPartnerServerName(string primaryServerName)
		{
			Logger.LogEntryExit("Server::GetPartnerServerName");
			string partnerServerName = null;
			string persistenceFileName = aaXmlTools.ApplicationDataPath(null, "servers.xml");
			if (string.IsNullOrEmpty(persistenceFileName))
			{
				Logger.LogTrace("Unable to find servers.xml file.");
			}
			else
			{
				try
				{
					XmlDocument document = new SecureXmlDocument();
					FileIOPermission filePermission = new FileIOPermission(FileIOPermissionAccess.AllAccess, persistenceFileName);
					filePermission.Assert();
					document.Load(persistenceFileName);
					XmlElement serverLists = (XmlElement)document.DocumentElement.SelectSingleNode("serverLists");
					if (serverLists == null)
					{
						Logger.LogWarning("Unknown format of servers.xml file.");
					}
					else
					{
						XmlElement serverList = FindServerList(serverLists);
						serverList.SelectNodes("server");
						foreach (XmlNode node in serverList)
						{
							// This comparison is ordinal and case-sensitive, unlike the
							// upper-cased keys used in m_servers.
							if (string.Equals(node.Attributes["NAME"].Value, primaryServerName))
							{
								XmlNode partnerNode = node.SelectSingleNode("partner");
								if (partnerNode != null)
								{
									partnerServerName = partnerNode.Attributes["NAME"].Value;
									Logger.LogInfo("Partner server name found : " + partnerServerName);
									break;
								}
							}
						}
					}
				}
				catch (Exception)
				{
					// Every failure is swallowed, so callers only see a null result.
					Logger.LogTrace("Failed to get partner information.");
				}
			}
			return partnerServerName;
		}
		/// <summary>
		/// Edits the file directly. It finds the first server entry whose NAME equals
		/// primaryServerName and sets its PERSIST_PRIMARY to TRUE or FALSE. It then renames the
		/// existing partner child or appends a new one, and saves the file. Load errors reach the
		/// caller, since nothing here catches them.
		/// </summary>
		internal void	UpdatePartner(string primaryServerName, string partnerServerName, bool isPersistPrimary)
		{
			Logger.LogTrace("Update Partner : " + partnerServerName + " to the primary : " + primaryServerName);
			string persistenceFileName = aaXmlTools.ApplicationDataPath(null, "servers.xml");
			if (string.IsNullOrEmpty(persistenceFileName))
			{
				Logger.LogTrace("Unable to find servers.xml file.");
			}
			else
			{
				SecureXmlDocument document = new SecureXmlDocument();
				FileIOPermission filePermission = new FileIOPermission(FileIOPermissionAccess.AllAccess, persistenceFileName);
				filePermission.Assert();
				document.Load(persistenceFileName);
				XmlElement serverLists = (XmlElement)document.DocumentElement.SelectSingleNode("serverLists");
				if (serverLists == null)
				{
					Logger.LogTrace("Unknown format of servers.xml file.");
				}
				else
				{
					XmlElement serverList = FindServerList(serverLists);
					XmlNodeList serverNodes = serverList.SelectNodes("server");
					foreach (XmlNode node in serverNodes)
					{
						if (string.Equals(node.Attributes["NAME"].Value, primaryServerName))
						{
							if (isPersistPrimary)
							{
								node.Attributes["PERSIST_PRIMARY"].Value = "TRUE";
							}
							else
							{
								node.Attributes["PERSIST_PRIMARY"].Value = "FALSE";
							}
							XmlNode partnerNode = node.SelectSingleNode("partner");
							if (partnerNode != null)
							{
								partnerNode.Attributes["NAME"].Value = partnerServerName;
							}
							else
							{
								XmlElement newElement = document.CreateElement("partner");
								newElement.SetAttribute("NAME", partnerServerName);
								node.AppendChild(newElement);
							}
							// Saving happens only on a match, so an unknown primary name leaves
							// the file unchanged.
							document.Save(persistenceFileName);
							break;
						}
					}
				}
			}
		}

		// Creates a new pair of partner databases
		[PermissionSet(SecurityAction.Demand, Name = "Execution")]
		internal void AddPartner()
		{
			// Returns at once for an unpersisted collection.
			if (m_persistenceFileName == null)
			{
				return;
			}
			m_persistenceFileName = aaXmlTools.ApplicationDataPath(null, "servers.xml");
			// Seeds a missing file with an empty root element. WriteListToFile then adds
			// serverLists and the current servers to it.
			if (!File.Exists(m_persistenceFileName))
			{
				XmlDocument newDocument = new XmlDocument();
				FileIOPermission permision = new FileIOPermission(FileIOPermissionAccess.AllAccess, m_persistenceFileName);
				permision.Assert();
				newDocument.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><root/>");
				newDocument.Save(m_persistenceFileName);
				CodeAccessPermission.RevertAssert();
			}

			this.WriteListToFile();
		}


		/// <summary>
		/// Clears event handlers through Dispose(true) and stops the finalizer from running it
		/// again.
		/// </summary>
		void IDisposable.Dispose()

		{

			this.Dispose(true);

			GC.SuppressFinalize(this);

		}



		/// <summary>
		/// Only event subscriptions are released here, so this object no longer holds its
		/// subscribers. Servers are logged off only by DisposeServersCollection.
		/// </summary>
		protected virtual void Dispose(bool disposing)

		{

			if (disposing)

			{

				// Clear any local event handlers

				this.OnServerAdded		= null;

				this.OnServerUpdated	= null;

				this.OnServerRemoved	= null;

				this.OnServerStateChange= null;

				this.OnNotifyUser		= null;

				this.OnUpdateTagList	= null;

			}

		}



		/// <summary>
		/// Passes false, so a finalizer run touches no managed fields.
		/// </summary>
		~aaServers()

		{

			this.Dispose(false);

		}



		#endregion



		#region ICollection Members

		/// <summary>
		/// Reports false even though several members lock m_servers themselves.
		/// </summary>
		public bool IsSynchronized

		{

			get { return false; }

		}



		public int Count 

		{

			get { return m_servers.Count; }

		}



		/// <summary>
		/// SortedList.CopyTo writes DictionaryEntry pairs of key and server, not bare servers;
		/// Items gives the servers alone.
		/// </summary>
		public void CopyTo(Array array, int index)

		{

			m_servers.CopyTo(array, index);

		}



		public object SyncRoot 

		{

			// This is the same object the members below lock, so an external lock on it excludes
			// them.
			get { return m_servers; }

		}
		#endregion



		#region IEnumerable Members

		/// <summary>
		/// Yields DictionaryEntry pairs in key order over the live list. Changing the list while
		/// enumerating makes the enumerator throw InvalidOperationException, whereas Items returns
		/// a copy.
		/// </summary>
		public IEnumerator GetEnumerator()

		{

			return m_servers.GetEnumerator();

		}

		#endregion



		#region Authentication



		/// <summary>
		/// Stores the token so later callers can read it through GetAuthenticationToken. It also
		/// pushes a plain-string copy at once into every aaHttpServer that is using HTTP, is logged
		/// on and is on-prem.
		/// </summary>
		public void SetAuthenticationToken(SecureString strToken)

		{

			// cache for each time we add a new server.

			m_strAuthenticationToken = strToken;



			// Set it in existing onprem servers

			for (int iIndex = 0; iIndex < this.Items.Length; iIndex++)

			{

				// Each read of Items builds a new snapshot array under the lock.
				IServerInterface server = (IServerInterface) this.Items.GetValue(iIndex);

				if (server is aaHttpServer && server.UseHttp && server.LoggedOn)

				{

                    aaHttpServer httpServer = server as aaHttpServer;

                    if (httpServer.isOnPrem == true)

                    {

                        httpServer.LoggedOnToken = aaUtilities.SecureToStringConvt(m_strAuthenticationToken);

                    }

                }

			}

		}



		public SecureString GetAuthenticationToken()

		{

			return m_strAuthenticationToken;

		}



		public void SetEntitled(bool bEntitled)

		{

			m_bEntitled = bEntitled;

		}



		public bool GetEntitled()

		{

			return m_bEntitled;

		}



		#endregion



		#region IServersInterface Members

		[

			Browsable(false),

			DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)

		]

		public string	ApplicationName

		{

			// Falls back to aaUtilities.GetProductName on first read; setting null brings that
			// default back on the next get.
			get

			{

				if (m_applicationName == null)

				{

					m_applicationName = aaUtilities.GetProductName();

				}

				return m_applicationName;

			}



			set

			{

				m_applicationName = value;

			}

		}



		/// <summary>
		/// The copy is made under the lock, so callers can loop over it while other threads add or
		/// remove servers.
		/// </summary>
		public IServerInterface[]	Items

		{

			get

			{

				IServerInterface[]	retval;

				lock (m_servers)

				{

					retval = new IServerInterface[m_servers.Count];

					m_servers.Values.CopyTo(retval, 0);

				}

				return retval;

			}

		}



		/// <summary>
		/// The index follows key order; SortedList.GetByIndex throws ArgumentOutOfRangeException
		/// outside 0..Count-1.
		/// </summary>
		public IServerInterface	ItemByIndex(int index)

		{

			lock (m_servers)

			{

				return m_servers.GetByIndex(index) as IServerInterface;

			}

		}



		/// <summary>
		/// Normalizes the name the same way the keys are built, so "  hist01 " finds key "HIST01".
		/// It returns null for an unknown name, or once DisposeServersCollection has nulled the
		/// list.
		/// </summary>
		public IServerInterface	GetServer(string name)

		{

			if (name == null)

			{

				throw new System.ArgumentNullException(s_localizer.GetString("aaServers_ServerNameCantBeNull"));

			}



			IServerInterface retval = null;



			if (m_servers == null)

			{

				Logger.LogTrace("The member variable m_servers is null");

			}

			else

			{

				lock (m_servers)

				{

					retval = (IServerInterface) m_servers[name.Trim().ToUpper(CultureInfo.InvariantCulture)];

				}

			}



			return retval;

		}



		/// <summary>
		/// Returns false when any server, even a different object, already holds the same
		/// normalized name. Otherwise it adds the server, attaches it to this list, writes the file
		/// and raises OnServerAdded.
		/// </summary>
		public bool	AddServer(IServerInterface server)

		{

			if (server == null)

			{

				throw new System.ArgumentNullException(s_localizer.GetString("aaServers_ServerCantBeNull"));

			}

			lock (m_servers)

			{

				if (m_servers[server.Name.Trim().ToUpper(CultureInfo.InvariantCulture)] != null)

				{

					return false;

				}

				// The key is taken from Name at this moment; a later rename of the server does not
				// re-key the entry.
				m_servers.Add(server.Name.Trim().ToUpper(CultureInfo.InvariantCulture), server);

				server.SetServerList(this);

				WriteListToFile();

			}



			// Raised after the lock is released, so handlers do not run while holding the list.
			if (this.OnServerAdded != null)

			{

				this.OnServerAdded(this, new aaServerListChangeArgs(server));

			}



			return true;

		}



		/// <summary>
		/// Returns the existing server for a known name instead of failing. A new server keeps the
		/// trimmed name in its original case, and useHttp picks aaHttpServer. OnServerAdded fires
		/// only when a server is created.
		/// </summary>
		public IServerInterface	Add(string name, bool useHttp = false)

		{

			if (name == null)

			{

				throw new System.ArgumentNullException(s_localizer.GetString("aaServers_ServerNameCantBeNull"));

			}

			string							key = name.Trim().ToUpper(CultureInfo.InvariantCulture);

			IServerInterface server;



			lock (m_servers)

			{

				if ((server = (IServerInterface) m_servers[key]) != null)

				{

					return server;

				}



				server = (!useHttp) ? (IServerInterface) new aaServer(name.Trim()) : new aaHttpServer(name.Trim());

				m_servers.Add(key, server);

				server.SetServerList(this);

				WriteListToFile();

			}



			if (this.OnServerAdded != null)

			{

				this.OnServerAdded(this, new aaServerListChangeArgs(server));

			}



			return server;

		}



		/// <summary>
		/// Logs the server off before checking membership and notes whether it was logged on. It
		/// rewrites the file, raises OnServerUpdated, then logs back on if it had been logged on,
		/// ignoring the error text. On the false path the server stays logged off.
		/// </summary>
		public bool	Update(IServerInterface server)

		{

			if (server == null)

			{

				throw new System.ArgumentNullException(s_localizer.GetString("aaServers_ServerCantBeNull"));

			}

			bool bLoggedOn	= server.LoggedOn;

			server.LogOff();

			lock (m_servers)

			{

				object found = m_servers[server.Name.Trim().ToUpper(CultureInfo.InvariantCulture)];

				// Reference identity is required: another object with the same name is not treated
				// as a member.
				if (found == null || found != server)

				{

					return false;	// if server not in my list then ignore

				}

				WriteListToFile();

			}

			if (this.OnServerUpdated != null)

			{

				this.OnServerUpdated(this, new aaServerListChangeArgs(server));

			}

			if (bLoggedOn)

			{

				string errMessage;

				server.LogOn(out errMessage);

			}

			return true;

		}



		/// <summary>
		/// Uses the same identity check as Update. It detaches the server from this list before
		/// LogOff, then removes its key, writes the file and raises OnServerRemoved outside the
		/// lock.
		/// </summary>
		public bool	Remove(IServerInterface server)

		{

			if (server == null)

			{

				throw new System.ArgumentNullException(s_localizer.GetString("aaServers_ServerCantBeNull"));

			}

			lock (m_servers)

			{

				object found = m_servers[server.Name.Trim().ToUpper(CultureInfo.InvariantCulture)];

				if (found == null || found != server)

				{

					return false;	// if server not in my list then ignore

				}

				server.SetServerList(null);

				server.LogOff();

				m_servers.Remove(server.Name.Trim().ToUpper(CultureInfo.InvariantCulture));

				WriteListToFile();

			}

			if (this.OnServerRemoved != null)

			{

				this.OnServerRemoved(this, new aaServerListChangeArgs(server));

			}

			return true;

		}



		/// <summary>
		/// Works on a snapshot, and an exception from one server does not stop the others from
		/// being tried.
		/// </summary>
		public void	QuickLogon()

		{

			foreach (IServerInterface serverInterface in this.Items)

			{

				try

				{

					serverInterface.QuickLogon();

				}

				catch

				{

				}

			}

		}

		/// <summary>
		/// A null tagName, an unknown serverName, or a null serverName through GetServer each
		/// throw. A server that cannot log on still yields an unfilled tag, and the failure is only
		/// logged.
		/// </summary>
		public aaTag	CreateTag(string serverName, string tagName, bool bObeyAutoConnect)

		{

			if (tagName == null)

			{

				throw new System.ArgumentNullException(s_localizer.GetString("aaServers_TagNameCantBeNull"));

			}

			IServerInterface server = this.GetServer(serverName);

			if (server == null)

			{

                // this means we did not find the server name passed.
                throw new System.ApplicationException(s_localizer.Format("aaServers_UnknownServerName", serverName));

     		}

			aaTag retval = new aaTag(tagName, server);

			string errMessage;

			if (!server.LoggedOn && !server.LogOn(out errMessage))

			{

				Logger.LogInfo(s_localizer.Format("aaServers_FailedToConnect", serverName, errMessage));

				return retval;

			}

			// lazy fetch... but only if galleto logger...

			if (server.ServerType != aaServerType.LogicLGH)

			{

				retval.FillIn();

			}

			return retval;

		}



		/// <summary>
		/// Counts logged-on servers in one snapshot. For example, 5 servers with 2 on gives
		/// loggedOff 3 and MajorityOff; 2 on and 2 off is a tie and gives MajorityOn.
		/// </summary>
		public aaServersStatus GetStatus(out int loggedOn, out int loggedOff)

		{

			loggedOn = 0;

			loggedOff = 0;



			IServerInterface[] servers = this.Items;



			if (servers.Length == 0)

			{

				return aaServersStatus.Empty;

			}

			foreach (IServerInterface s in servers)

			{

				if (s.LoggedOn)

				{

					loggedOn++;

				}

			}

			loggedOff = servers.Length - loggedOn;

			if (loggedOn == 0)

			{

				return aaServersStatus.AllOff;

			}

			if (loggedOff == 0)

			{

				return aaServersStatus.AllOn;

			}

			return (loggedOff > loggedOn) ? aaServersStatus.MajorityOff : aaServersStatus.MajorityOn;
		}


		/// <summary>
		/// The time zone list
		/// </summary>
		public aaTimeZoneList	TimeZones
		{

			get

			{

				if (m_timeZones == null)

				{

					m_timeZones = new aaTimeZoneList();

				}

				return m_timeZones;

			}

		}



		/// <summary>
		/// The list-change events below are raised by the add, update and remove members; the other
		/// three are raised by the internal helpers further down.
		/// </summary>
		public event ServerListChangeDelegate OnServerAdded;



		public event ServerListChangeDelegate OnServerUpdated;



		public event ServerListChangeDelegate OnServerRemoved;



		public event ServerStateChangeDelegate OnServerStateChange;



		public event NotifyUserDelegate	OnNotifyUser;



		public event UpdateTagList	OnUpdateTagList;



		#endregion



		#region Internals



		/// <summary>
		/// Passes the primary server and connected server name straight to OnUpdateTagList, with no
		/// sender argument.
		/// </summary>
		internal void	UpdateTagList(IServerInterface primaryServer, string connectedServer)

		{

			if (this.OnUpdateTagList != null)

			{

				this.OnUpdateTagList(primaryServer, connectedServer);

			}

		}

		

		internal void	ReportServerStateChange(IServerInterface s, aaServerState state, DateTime when, string message)

		{

			if (this.OnServerStateChange != null)

			{

				this.OnServerStateChange(this, new aaServerStateChangeArgs(s, state, when, message));

			}

		}



		/// <summary>
		/// Returns false when no handler is attached, otherwise the handler's answer. data is
		/// passed by ref, so the handler can replace it.
		/// </summary>
		internal bool	NotifyUser(IServerInterface s, aaUserNotification n, string message, ref object data)

		{

			return (this.OnNotifyUser != null && this.OnNotifyUser(s, n, message, ref data));

		}



		#endregion



		#region Persistence



		/// <summary>
		/// Loads the file, or starts from an empty root if loading fails. It makes sure serverLists
		/// exists and replaces only the serverList matching m_persistenceKey with the current
		/// servers. It marks serverLists PROTECTED and saves. The file-access assert is always
		/// reverted in the finally block.
		/// </summary>
		[PermissionSet(SecurityAction.Demand, Name = "Execution")]

		private void	WriteListToFile()

		{

			// A list created without persistence never writes, nor does a list reading its file.
			if (m_persistenceFileName == null || m_readingList)

			{

				return;

			}



			SecureXmlDocument document	= new SecureXmlDocument();



			FileIOPermission permission = new FileIOPermission(

				FileIOPermissionAccess.AllAccess, m_persistenceFileName);



			permission.Assert();

			

			try

			{

				try

				{

					document.Load(m_persistenceFileName);

				}

				catch

				{

					// A missing or unreadable file becomes an empty root, so the save below
					// replaces it with only this collection's list.
					document.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><root/>");

				}



				XmlElement root	= document.DocumentElement;

				XmlElement serverLists = (XmlElement) document.DocumentElement.SelectSingleNode("serverLists");

				if (serverLists == null)

				{

					serverLists = document.CreateElement("serverLists");

					document.DocumentElement.AppendChild(serverLists);

					// The version attribute is added only when serverLists is created and the root
					// has no version yet.
					if (root.GetAttribute("version") == string.Empty)

					{

						XmlAttribute att = document.CreateAttribute("version");

						att.Value	= "2.0";

						root.Attributes.Append(att);

					}

				}



				// Only touch node in "serverLists" that corresponds to m_persistenceKey

				XmlElement	serverList = FindServerList(serverLists);



				if (serverList != null)

				{

					// If we are about to update a list that has been encrypted, make sure that we save

					// it in XML format to the file

					serverLists.RemoveChild(serverList);

					// RemoveAll drops attributes as well as children, which is why KEY is added
					// again below.
					serverList.RemoveAll();

				}

				else

				{

					serverList = document.CreateElement("serverList");

				}

				if (m_persistenceKey != null) // add key attribute to serverList

				{

					aaXmlTools tools = new aaXmlTools(document, serverList);

					tools.AddNewAttribute("KEY", m_persistenceKey);

				}



				foreach (IServerInterface s in this.Items)

				{

					XmlElement e = document.CreateElement("server");

					s.CreateXml(document, e);

					serverList.AppendChild(e);

				}



				XmlAttribute aa_attr	= document.CreateAttribute("PROTECTED");

				aa_attr.Value	= "TRUE";



				// The rewritten list is appended at the end, so serverList elements can change
				// order after each write.
				serverLists.AppendChild(serverList);



				// XmlAttributeCollection.Append replaces an attribute of the same name, so
				// PROTECTED never appears twice.
				serverLists.Attributes.Append(aa_attr);

				document.Save(m_persistenceFileName);

			}

			finally

			{

				CodeAccessPermission.RevertAssert();

			}

		}



		/// <summary>
		/// Reads the defaults element for token validity days and the query string, then handles a
		/// serverLists marked AAWRAPPED. It then adds each server element of the matching list
		/// through AddServer. The finally block clears m_readingList and reverts the read assert
		/// even when an exception escapes to the constructor.
		/// </summary>
		[PermissionSet(SecurityAction.Demand, Name = "Execution")]

		private void	ReadListFromFile()

		{

			FileIOPermission permission = new FileIOPermission(

				FileIOPermissionAccess.Read, m_persistenceFileName);



			permission.Assert();



			try

			{

				if (!File.Exists(m_persistenceFileName))

				{

					return;

				}



				SecureXmlDocument	document	= new SecureXmlDocument();

				

				document.Load(m_persistenceFileName);

				XmlElement defaults				= (XmlElement) document.DocumentElement.SelectSingleNode("defaults");

				// Stays -1 when defaults is missing; a failed TryParse gives 0. Both fall outside
				// the 1..365 range that CreateServerFromXml accepts.
				int tokenValidationDays			= -1;

				string odataQueryString			= string.Empty;

				if (defaults != null)

				{

					int.TryParse(defaults.GetAttribute(AuthenticationTokenValidityKey), out tokenValidationDays);

					odataQueryString = defaults.GetAttribute(NchQueryStringKey);

				}

				XmlElement serverLists			= (XmlElement) document.DocumentElement.SelectSingleNode("serverLists");



				if (serverLists != null)

				{

					try

					{

						XmlAttribute wrapper = serverLists == null ? null : serverLists.Attributes["AAWRAPPED"];

						if (wrapper != null)

						{

							// The element returned by aaXmlTools.UnwrapElement is used from here
							// on, and the document is saved back to the file.
							serverLists	= aaXmlTools.UnwrapElement(document, document.DocumentElement, serverLists);

							wrapper.Value	= serverLists.Value;

							document.Save(m_persistenceFileName);

						}

					}

                    catch (Exception)
					{
						// For example, servers.xml becomes servers_bak.xml in the same folder.
						// Reading then goes on from the document already in memory.
						string newFileName = Path.GetFileNameWithoutExtension(m_persistenceFileName) + "_bak";
						string renamedFilePath = Path.Combine(Path.GetDirectoryName(m_persistenceFileName), newFileName + ".xml");
						try
						{
							File.Move(m_persistenceFileName, renamedFilePath);
							Logger.LogWarning("Invalid servers.Xml file,The file will be renamed");
						}
						catch (Exception)
						{
							// Reached when the move fails, for instance because File.Move throws
							// when the backup file already exists.
							MessageBox.Show("Invalid servers.xml file used, Remove the file", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
						}
					}

					XmlElement	serverList	= this.FindServerList(serverLists);

					if (serverList != null)

					{

						// Set just before the loop so that each AddServer call skips
						// WriteListToFile.
						m_readingList = true;

						foreach (XmlNode s in serverList.SelectNodes("server"))

						{

							try

							{

								if (!m_enableInTouchHistory && aaServer.IsLGHTypeServer((XmlElement)s))

								{

									continue;

								}

								// Duplicate names in the file are dropped by AddServer returning
								// false; entries that throw, such as ones without NAME, are
								// skipped silently.
								this.AddServer(CreateServerFromXml((XmlElement) s, tokenValidationDays, odataQueryString));

							}

							catch

							{

							}

						}

					}

				}

			}

			finally

			{

				m_readingList = false;

				CodeAccessPermission.RevertAssert();

			}

		}



		/// <summary>
		/// Returns the first serverList element that fits the key rule, or null; nodes that are not
		/// elements are skipped.
		/// </summary>
		private XmlElement	FindServerList(XmlElement serverLists)

		{

			foreach (XmlNode node in serverLists.SelectNodes("serverList"))

			{

				XmlElement serverList = node as XmlElement;

				if (serverList == null)

				{

					continue;

				}

				if (m_persistenceKey == null ? !serverList.HasAttribute("KEY") : string.Equals(serverList.GetAttribute("KEY"), m_persistenceKey))

				{

					return serverList;

				}

			}



			return null;

		}



		/// <summary>
		/// NAME is required, and USE_HTTP chooses the server type. For HTTP servers, a token
		/// validity of 1 to 365 days and a non-blank query string override what the element gave.
		/// </summary>
		private static IServerInterface	CreateServerFromXml(XmlElement element, int tokenValidationDays, string odataQueryString)

		{

			aaXmlTools	tools	= new aaXmlTools(element);

			string				name	= tools.StringAttribute("NAME");



			if (name == null)

			{

				throw new System.ApplicationException(s_localizer.GetString("aaServer_MissingNameAtribute"));

			}



			if (tools.BoolAttribute("USE_HTTP", false))

			{

				aaHttpServer retval		= new aaHttpServer(name, tools);



				if (tokenValidationDays > 0 && tokenValidationDays < 366)

				{

					retval.TokenDurationInDays = tokenValidationDays;

				}



				if (!string.IsNullOrWhiteSpace(odataQueryString))

				{



					retval.VirtualDirectoryName = odataQueryString;



				}



				return retval;

			}

			return new aaServer(name, tools);

		}



		private const string AuthenticationTokenValidityKey = "TokenValidityInDays";

        private const string NchQueryStringKey = "NCHQueryString";



		#endregion



		#region COM registration



		/// <summary>
		/// Called on COM registration and unregistration of the assembly; both delegate to
		/// aaCOMInterop.
		/// </summary>
		[ComRegisterFunction]

		private static void	ComRegister(Type t)

		{

			aaCOMInterop.ComRegister(t, false);

		}



		[ComUnregisterFunction]

		private static void	ComUnregister(Type t)

		{

			aaCOMInterop.ComUnregister(t);

		}



		#endregion



		#region Console client closing call

		/// <summary>
		/// Detaches and logs off every logged-on server, then clears the list and sets it to null.
		/// After that GetServer returns null. Only SqlException is caught, so any other exception
		/// from LogOff reaches the caller.
		/// </summary>
		public void DisposeServersCollection()
		{

			Logger.LogTrace("DisposeServersCollection...");

			// Client closing call

			if(m_servers!=null)
			{
				try

				{

					for (int nIndex = 0; nIndex < m_servers.Count; nIndex++)
					{
						// ItemByIndex takes the list lock afresh for each index.
						IServerInterface myServer = ItemByIndex(nIndex);

						if (myServer != null && myServer.LoggedOn)
						{
						Logger.LogTrace("Logging off server: " + myServer.Name);
						// Removing the server list first as we do not update any events.
						myServer.SetServerList(null);

						myServer.LogOff();
						}
					}
						m_servers.Clear();
						m_servers = null;
				}

				catch (SqlException sqlException)

				{

					Logger.LogWarning(@"DisposeServersCollection... unsuccessful. " + sqlException.ToString());

				}

			}

		}



		#endregion

	}

}
