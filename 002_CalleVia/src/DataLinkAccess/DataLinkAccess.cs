using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using AsyncLogging;
using CalleVia.DataModel;
using Options;
using TestConfigLoader;
using StringTable = ResourceStrings.StringTable;

namespace CalleVia.DataLinkAccess
{
	/// <summary>
	/// Singleton-Klasse für den Zugriff auf SELVENIX-DatenAbstraktionsschicht (DataLinkAccess (DLA))
	/// </summary>
	public partial class DataLinkAccess
	{
		//Hilfsvariablen
		private static volatile DataLinkAccess instance;

		/// <summary>
		/// -1 means no event monitor is set up. StartEDMEvent sets it and StopEDMEvent resets it.
		/// </summary>
		private int startEndID;
		public bool PollingLock;

		/// <summary>
		/// Handler der von der SELVENIXComService aufgerufen wird
		/// </summary>
		public delegate void ResponseCallback(uint handle, uint code);

		/// <summary>
		/// Handler der das Senden von Events zur DAL steuert
		/// </summary>
		/// <param name="sender">Objekt, das ein Event ausgelöst hat</param>
		/// <param name="e">Argumente des Events</param>
		public delegate void EventHandler(object sender, EventArgs e);

		#region Source imports
		/// <summary>
		/// Strings are marshalled as ANSI, the default for DllImport.
		/// </summary>
		[DllImport("SELVENIXComService.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern sbyte ClipOpenConnection(byte startConnectionParam, short channelNumber, string driverName, string deviceName, string connectParam, byte[] accesscode, int length);

		[DllImport("SELVENIXComService.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void CloseConnection(sbyte deviceID);

		[DllImport("SELVENIXComService.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern int StartEDMMon(sbyte deviceID, int startEndId);

		[DllImport("SELVENIXComService.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void StopEDMMon(sbyte deviceID, int handle);

		[DllImport("SELVENIXComService.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern int SetupEDMMon(sbyte deviceID, string[] edmNames, int listLength, string logFile);

		[DllImport("SELVENIXComService.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern int ReadSyncData(sbyte deviceID, string paraName, byte[] returnvalue, int timeoutms);

		[DllImport("SELVENIXComService.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern sbyte WriteData(sbyte deviceID, string scanPara, byte[] scanWhere, ushort dataFormat);

		[DllImport("SELVENIXComService.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern int GetFaultData(sbyte deviceID, byte[] faultCode, ref uint faultCount);

		#region Operations and device information
		[DllImport("SELVENIXComService.dll", EntryPoint = "ExecuteOperation", CallingConvention = CallingConvention.Cdecl)]
		internal static extern sbyte NativeExecuteOperation(sbyte deviceID, string operationName, byte[] inputData, uint inputDataSize);

		[DllImport("SELVENIXComService.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern int GetDevicesCount();

		[DllImport("SELVENIXComService.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void GetLastErrorInformation(ref ErrorInformation p);

		[DllImport("SELVENIXComService.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern int RetrieveInstalledDevices(IntPtr aAddress);

		/// <summary>
		/// The StringBuilder capacity must be at least aMaxLenResult, or the native call can write
		/// past it.
		/// </summary>
		[DllImport("SELVENIXComService.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern byte GetMarketingName(sbyte aDeviceID, [MarshalAs(UnmanagedType.LPStr)]StringBuilder aResult, int aMaxLenResult);
		#endregion

		#endregion

		#region Prepare C# interpretation of underlying structures from SELVENIXDevLoader.pas
		/// <summary>
		/// Field order and sizes must match the native record filled by GetLastErrorInformation.
		/// The message is a fixed 2560-character field.
		/// </summary>
		internal struct ErrorInformation
		{
			private short dlaErrorState;
			private short dwErrorCode;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2560)]
			private string cExtendedErrorInfo;

			public short GetErrorCode() { return dlaErrorState; }
			public void SetErrorCode(short _val) { dlaErrorState = _val; }

			public short GetErrorDetail() { return dwErrorCode; }
			public void SetErrorDetail(short _val) { dwErrorCode = _val; }

			public string GetMessage() { return cExtendedErrorInfo; }
			public void SetMessage(string _val) { cExtendedErrorInfo = _val; }
		};

		#region Prepare C# interpretation of common structure from SELVENIXHandbook Appendix A
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public struct InstalledDevice
		{
			/// DlaChannelID field
			public ushort dlaChannelID;

			/// driverName field
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
			public string driverName;

			/// deviceName field
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
			public string deviceName;

			/// deviceDescription field
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
			public string deviceDescription;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
			public string driverPrefix;
		};
		#endregion
		/// <summary>
		/// Handle is the sbyte id returned by ClipOpenConnection and passed to every later native
		/// call. -1 means the open failed.
		/// </summary>
		private struct DeviceConnection
		{
			public sbyte Handle;
			public ConnectionMode Mode;
		}

		#endregion

		#region Private Attributes
		private DeviceConnection connection;
		private string cbfFileName;
		private EventHandler myEventHandler;
		private InstalledDevice[] deviceRecords = null;
		private readonly ObservableCollection<string> installedDevices;

		private bool deviceConnected = false;
		/// <summary>
		/// Set to true around every ReadSyncData call. DisconnectDataLink waits while it is true,
		/// so each path that sets it must clear it again, including the catch blocks that rethrow.
		/// </summary>
		private bool IsReading = false;

		//Standard parameters of the CAN-Bus for the MCxx: 250Kbps, Extended Frame (1939/2)
		//The values are crucial for the MCxx to establish a Diag Session: This is the very first setting when establishing a connection.
		private static readonly byte[] CANCONFIGPARA = { 1, (byte)'A', (byte)'B', (byte)'C', (byte)'D', (byte)'E', (byte)'F', 1, 0, 15, 0, 0, 0, 1, 1, 0, 1, 0, 1, 0 };

		#endregion

		#region Constructor & Eventhandler

		/// <summary>
		/// Type-safe GetInstance methods
		/// </summary>
		public static DataLinkAccess Instance
		{
			get
			{
				if (instance == null)
				{
					// Created on first access. The constructor is private, so this is the only way
					// to get an instance.
					instance = new DataLinkAccess();
				}
				return instance;
			}
		}

		/// <summary>
		/// Der Dateipfad der CBF-Datei
		/// </summary>
		public string CbfFileName
		{
			get { return cbfFileName; }
			set { cbfFileName = value; }
		}

		/// <summary>
		/// Fügt dem Ereignis einen Ereignishandler hinzu oder entfernt ihn (siehe hierzu EventHandler)
		/// </summary>
		public event EventHandler SendEvent
		{
			add { myEventHandler = (EventHandler)Delegate.Combine(myEventHandler, value); }
			remove { myEventHandler = (EventHandler)Delegate.Remove(myEventHandler, value); }
		}

		/// <summary>
		/// Liste mit allen installierten (verfügbaren DLA-Devices)
		/// </summary>
		public ObservableCollection<string> InstalledDevicesList
		{
			get { return installedDevices; }
		}


		private DataLinkAccess()
		{
			startEndID = -1;
			cbfFileName = StringTable.GetString(0);

			installedDevices = new ObservableCollection<string>();
		}
		#endregion

		#region Public Methods

		#region DLA related H-Functions

		/// <summary>
		/// Öffnet die Verbindung mit dem Steuergerät oder der DLA
		/// </summary>
		public bool ConnectDataLink(int deviceindex)
		{
			try
			{
				// GetDeviceList must have filled deviceRecords first. Otherwise nothing is opened and
				// the current connection state is returned unchanged. An index out of range ends
				// in the catch below.
				if (deviceRecords != null && deviceRecords.Length > 0)
				{
					///Starte Verbindung mit Device
					this.connection.Handle = ClipOpenConnection(1, (short)deviceRecords[deviceindex].dlaChannelID,
						deviceRecords[deviceindex].driverPrefix, StringTable.GetString(48) + cbfFileName, string.Empty,
						CANCONFIGPARA, CANCONFIGPARA.Length);
					// The mode is reset on every open attempt.
					this.connection.Mode = ConnectionMode.Undefined;
					deviceConnected = !(connection.Handle == -1);

					if (deviceConnected == false) //Aufruf fehlgeschlagen
					{
						//hole letzte Fehlerinformation
						ErrorInformation info = new ErrorInformation();
						GetLastErrorInformation(ref info);
						// A SendEvent subscriber must be attached before calling, since the
						// handler is invoked directly on every path, including the catch.
						myEventHandler(this, new EventArgs(EventDefinition.DebugMessage) { EventDescription = StringTable.GetString(106) + info.GetMessage(), Source = OptionState.DataLinkAccess });
					}

				}
			}
			catch (Exception ex)
			{
				myEventHandler(this, new EventArgs(EventDefinition.DebugMessage) { EventDescription = StringTable.GetString(192), ObjectPara = ex, Source = OptionState.Internal });
			}
			return deviceConnected;
		}

		/// <summary>
		/// Schließt die Verbindung mit dem Steuergerät oder der DLA
		/// </summary>
		public bool DisconnectDataLink()
		{
			try
			{
				///Prüfung ob gerade Polling gemacht wird und dann ggf. warten, wobei die GUI nicht eingefroren werden soll!
				while (IsReading == true)
				{
					Thread.Sleep(1);
				}
				deviceConnected = false;
				CloseConnection(this.connection.Handle);
			}
			catch (Exception ex)
			{
				myEventHandler(this, new EventArgs(EventDefinition.DebugMessage) { EventDescription = StringTable.GetString(260), ObjectPara = ex, Source = OptionState.Internal });
			}
			return !deviceConnected;
		}


		/// <summary>
		/// Holt aus der DLA die Liste der derzeit verfügbaren Geräte 
		/// und speichert sie in Liste
		/// </summary>
		public void GetDeviceList()
		{
			// The list is cleared first, so it stays empty when no device is found or reading
			// fails.
			installedDevices.Clear();
			int DevicesCount = GetDevicesCount();
			if (DevicesCount > 0)
			{
				deviceRecords = new InstalledDevice[DevicesCount];
				int recordSize = Marshal.SizeOf(deviceRecords[0]);
				IntPtr tempPtr = Marshal.AllocHGlobal(recordSize * DevicesCount);

				try
				{
					// The native call returns the number of records actually written. The array is
					// rebuilt to that count, while the buffer keeps the size taken from
					// GetDevicesCount.
					DevicesCount = RetrieveInstalledDevices(tempPtr);
					deviceRecords = new InstalledDevice[DevicesCount];
					IntPtr ptrWalk = tempPtr;
					for (int i = 0; i < DevicesCount; i++)
					{
						this.deviceRecords[i] = (InstalledDevice)Marshal.PtrToStructure(ptrWalk, typeof(InstalledDevice));

						// Descriptions of two characters or fewer are dropped and only the driver
						// name is shown. The list index stays equal to the index into deviceRecords,
						// which ConnectDataLink uses.
						this.InstalledDevicesList.Add((deviceRecords[i].deviceDescription.Length > 2)
							? (deviceRecords[i].deviceDescription + StringTable.GetString(330) + deviceRecords[i].driverName)
							: deviceRecords[i].driverName);
						// Steps by the managed size of one record. InstalledDevice must match the
						// native layout field for field, or every record after the first is read
						// from the wrong offset.
						ptrWalk = ptrWalk + recordSize;
					}
				}
				catch (Exception ex)
				{
					AsyncLogger.GetInstance().Log(StringTable.GetString(340), OptionState.DataLinkAccess, ex);
					this.InstalledDevicesList.Clear();
				}
				finally
				{
					// Frees the native buffer on every path, including when reading the records
					// throws.
					Marshal.FreeHGlobal(tempPtr);
				}
			}
		}

		/// <summary>
		/// Liest ECM-Parameter aus das gesetzte Device aus.
		/// </summary>
		/// <param name="preconditions">die zu überprüfende/n Vorgabe/n</param>
		/// <param name="message">In die Variabel wird - falls sie vorhanden ist - eine Fehlermeldung gespeichert.</param>
		/// <param name="testAllParameters">Alle Parameter, wenn true, oder nur die Precondition Parameter, wenn false</param>
		/// <returns>True: Die Precondition ist erfüllt. False oder Fehlermeldung: Die Precondition ist nicht erfüllt</returns>
		public bool TestPreconditionsMet(IEnumerable<PreconditionParameter> preconditions, ref string message,
			bool testAllParameters = true)
		{
			try
			{
				double paravalue;
				bool result = true;

				foreach (PreconditionParameter ppara in preconditions)
				{
					// With testAllParameters false, only parameters marked CheckContinuously are
					// read. An empty sequence returns true.
					if (testAllParameters || ppara.CheckContinuously)
					{
						// Stops at the first failed precondition. The message then describes that
						// one and no later ones.
						if (result == false)
						{
							break;
						}
						//Gebe ggf. Bescheid, dass die Überprüfung begonnen wird.
						if (string.IsNullOrEmpty(ppara.StatusText) == false)
						{
							myEventHandler(this, new EventArgs(EventDefinition.OperationMessage) { StringPara = ppara.StatusText });
						}

						paravalue = 0d;

						// Only the first 4 or 8 bytes are decoded. Types without a case below
						// (String, Byte) keep paravalue at 0.
						byte[] readBuffer = new byte[24]; //grosse des Arrays egal, da nur auf die ersten unterschiedlich bytes getestet wird.

						///Lese Parser Wert
						IsReading = true;
						if (deviceConnected && ReadSyncData(connection.Handle, ppara.ParaName, readBuffer, 1000) != -1)
						{
							IsReading = false;
							switch (ppara.ParaType)
							{
								case ECMParameterType.Int:
									paravalue = BitConverter.ToInt32(readBuffer, 0);
									break;
								case ECMParameterType.Uint:
									paravalue = BitConverter.ToUInt32(readBuffer, 0);
									break;
								case ECMParameterType.Double:
									paravalue = BitConverter.ToDouble(readBuffer, 0);
									break;
								case ECMParameterType.Float:
									paravalue = BitConverter.ToSingle(readBuffer, 0);
									break;
							}

							switch (ppara.LogicalTest)
							{
								case CompareType.GreaterThan:
									// ParaValue is parsed with the invariant culture, so a decimal
									// point is expected. A FormatException leaves through the
									// catch, which clears IsReading and rethrows.
									result = paravalue >
											 double.Parse(ppara.ParaValue, CultureInfo.InvariantCulture);
									break;
								case CompareType.Equal:
									// Equal allows a difference below 0.0001. For example, 4.99995
									// against "5" counts as equal.
									result = Math.Abs(paravalue -
													  double.Parse(ppara.ParaValue, CultureInfo.InvariantCulture)) <
											 0.0001;
									break;
								case CompareType.LessThan:
									result = paravalue <
											 double.Parse(ppara.ParaValue, CultureInfo.InvariantCulture);
									break;
								// NotEqual holds where Equal does not, for a difference of 0.0001 or more.
								case CompareType.NotEqual:
									result = Math.Abs(paravalue -
													  double.Parse(ppara.ParaValue, CultureInfo.InvariantCulture)) >=
											 0.0001;
									break;
							}
							//Nicht erfüllte Precondition: Fehlermeldung zusammenstellen
							if (!result)
							{
								// The value is cast to int for the fail text, truncating toward
								// zero: 2.9 becomes 2.
								message = ConfigLoader.GetInstance().TranslateMessage(StringTable.GetString(536)) + ppara.GetFailText((int)paravalue);
							}
							else if (string.IsNullOrEmpty(ppara.PassText) == false)
							{
								/// Gebe ggf. Bescheid, dass die Überprüfung fertig ist.
								myEventHandler(this, new EventArgs(EventDefinition.OperationMessage) { StringPara = ppara.PassText });
							}
						}
						else
						{
							IsReading = false;
							///Fehler! Keine Daten für Parameter bekommen!
							//holePara-Fehlerinformation
							if (deviceConnected)
							{
								ErrorInformation info = new ErrorInformation();
								GetLastErrorInformation(ref info);
								EventArgs readFailed = new EventArgs(EventDefinition.DebugMessage) { EventDescription = StringTable.GetString(394), Source = OptionState.DataLinkAccess };
								myEventHandler(this, readFailed);

								// After a failed read the link counts as lost, so later reads
								// return at once. The same EventArgs is raised a second time, now
								// typed Disconnect.
								deviceConnected = false;
								readFailed.EventType = EventDefinition.Disconnect;
								myEventHandler(this, readFailed);
							}
							message = ConfigLoader.GetInstance().TranslateMessage(StringTable.GetString(508));
							result = false;
						}
					}
				}
				return result;
			}
			catch
			{
				// Clears the flag before rethrowing, so DisconnectDataLink does not wait forever.
				IsReading = false;
				throw;
			}
		}


		/// <summary>
		/// Liest die Fehlercodeflags (genormt) der beiden Fehlercodespalten aus dem Steuergerät aus 
		/// und schreibt sie einebenenweise in das gegebene Byte-Array. 
		/// Die Flags entsprechen den kodierten Groups (Byte positions) der Labs.
		/// </summary>
		/// <param name="fc">Das Zielspeicherarray, dass einen Fehlercode aufnehmen soll.<para/>
		/// Das Array enthält AKTIVE & INAKTIVE Fehlercodes
		/// </param>
		/// <param name="faultcount">Anzahl der im Byte-Array abgelegte Fehlercodes</param>
		public int GetFaultCodeAsByteArray(ref byte[] fc, ref uint faultcount)
		{
			int tempResult = -1;
			if (deviceConnected)
			{
				// fc must already be large enough for everything the unit reports. faultcount is
				// filled by the native call.
				tempResult = GetFaultData(connection.Handle, fc, ref faultcount);
				// On failure the link is marked as lost and two events follow: a debug message,
				// then the same EventArgs as Disconnect. A result of -1 is also returned when not
				// connected.
				if (tempResult == -1 && deviceConnected)
				{
					ErrorInformation info = new ErrorInformation();
					GetLastErrorInformation(ref info);
					EventArgs readFailed = new EventArgs(EventDefinition.DebugMessage) { EventDescription = StringTable.GetString(576) + info.GetMessage(), Source = OptionState.DataLinkAccess };
					myEventHandler(this, readFailed);
					deviceConnected = false;
					readFailed.EventType = EventDefinition.Disconnect;
					myEventHandler(this, readFailed);
				}
			}
			return tempResult;
		}

		/// <summary>
		/// Liest den Parameter aus dem Steuergerät aus und schreibt seinen value
		/// in das gegebene ECMParameter-Objekt und die DAL-Statusvariable. 
		/// </summary>
		/// <param name="para">Das Zielspeicherobjekt, dass einen Wert aufnehmen soll.<para/>
		/// Das ECMParameter Objekt enthält u.A. die Wertdarstellung vom enum ECM_PARAMETER_TYPE
		/// </param>
		public bool ReadParameter(ref ECMParameter para)
		{
			try
			{
				if (deviceConnected && para.ParaName.Length > 0)
				{
					try
					{
						// Strings need up to 1600 bytes. Numeric types use at most the first 8
						// bytes.
						byte[] readBuffer = (para.ParaType == ECMParameterType.String) ? (new byte[1600]) : (new byte[8]);
						///Lese Parameter
						IsReading = true;
						if (ReadSyncData(connection.Handle, para.ParaName, readBuffer, 1000) == -1)
						{
							IsReading = false;
							if (deviceConnected)
							{
								// Unlike the other overloads, a failed read here raises Disconnect
								// directly and marks the link as lost.
								myEventHandler(this, new EventArgs(EventDefinition.Disconnect) { EventDescription = ConfigLoader.GetInstance().TranslateMessage(StringTable.GetString(508)), Source = OptionState.DataLinkAccess });

								deviceConnected = false;
							}
							return false;
						}
						else
						{
							IsReading = false;
							switch (para.ParaType)
							{
								case ECMParameterType.String:
									para.DisplayParaValue =
									Encoding.ASCII.GetString(readBuffer).Trim('\0');
									break;

								case ECMParameterType.Int:
									// RestoreValue and the display both use the signed reading, so
									// a stored -1 shows as -1.
									para.RestoreValue = BitConverter.GetBytes(BitConverter.ToInt32(readBuffer, 0));
									para.DisplayParaValue =
									BitConverter.ToInt32(readBuffer, 0)
													.ToString(CultureInfo.InvariantCulture);
									break;

								case ECMParameterType.Uint:
									para.RestoreValue = BitConverter.GetBytes(BitConverter.ToUInt32(readBuffer, 0));
									para.DisplayParaValue =
									BitConverter.ToUInt32(readBuffer, 0)
													.ToString(CultureInfo.InvariantCulture);
									break;

								case ECMParameterType.Double:
									para.RestoreValue = BitConverter.GetBytes(BitConverter.ToDouble(readBuffer, 0));
									para.DisplayParaValue =
									BitConverter.ToDouble(readBuffer, 0)
													.ToString(CultureInfo.InvariantCulture);
									break;

								case ECMParameterType.Float:
									para.RestoreValue = BitConverter.GetBytes(BitConverter.ToSingle(readBuffer, 0));
									para.DisplayParaValue =
									BitConverter.ToSingle(readBuffer, 0)
													.ToString(CultureInfo.InvariantCulture);
									break;
							}
						}
						return true;
					}
					catch (Exception ex)
					{
						IsReading = false;
						myEventHandler(this, new EventArgs(EventDefinition.DebugMessage) { EventDescription = StringTable.GetString(650), ObjectPara = ex, Source = OptionState.Internal });
					}
				}
				return false;
			}
			catch
			{
				IsReading = false;
				throw;
			}
		}

		/// <summary>Marketing Name</summary>
		public string MarketingName
		{
			get
			{
				// The buffer holds 32 characters, and the same limit is passed to the native call.
				// The handle is used whether or not a connection is open.
				StringBuilder lResult = new StringBuilder(32);
				GetMarketingName(connection.Handle, lResult, 32);
				return lResult.ToString();
			}
		}

		/// <summary>
		/// Liest den Parameter aus dem Steuergerät aus und schreibt seinen value
		/// in das gegebene Parameter-Modelobjekt.
		/// </summary>
		/// <param name="para">Das Zielspeicherobjekt, dass einen Wert aufnehmen soll.<para/>
		/// Das Parameter-Modelobjekt enthält u.A. die Wertdarstellung vom enum ECM_PARAMETER_TYPE.
		/// </param>
		public bool ReadParameter(ref ECMTestStep para)
		{
			try
			{
				if (deviceConnected && para.ParaName.Length > 0)
				{
					byte[] readBuffer = (para.ParaType == ECMParameterType.String) ? (new byte[1600]) : (new byte[8]);
					///Lese Parser Wert
					IsReading = true;
					// A failed read here only raises a debug message. deviceConnected stays true.
					if (ReadSyncData(connection.Handle, para.ParaName, readBuffer, 1000) == -1)
					{
						IsReading = false;
						//holePara-Fehlerinformation
						ErrorInformation info = new ErrorInformation();
						GetLastErrorInformation(ref info);
						myEventHandler(this, new EventArgs(EventDefinition.DebugMessage) { EventDescription = StringTable.GetString(650) + info.GetMessage(), Source = OptionState.DataLinkAccess });
						return false;
					}
					else
					{
						IsReading = false;
						switch (para.ParaType)
						{
							case ECMParameterType.String:
								para.DisplayParaValue = Encoding.ASCII.GetString(readBuffer).Trim('\0');
								break;
							case ECMParameterType.Int:
								para.RestoreValue = BitConverter.GetBytes(BitConverter.ToInt32(readBuffer, 0));
								para.DisplayParaValue = BitConverter.ToInt32(readBuffer, 0).ToString(CultureInfo.InvariantCulture);
								break;
							case ECMParameterType.Uint:
								para.RestoreValue = BitConverter.GetBytes(BitConverter.ToUInt32(readBuffer, 0));
								para.DisplayParaValue = BitConverter.ToUInt32(readBuffer, 0).ToString(CultureInfo.InvariantCulture);
								break;
							case ECMParameterType.Double:
								para.RestoreValue = BitConverter.GetBytes(BitConverter.ToDouble(readBuffer, 0));
								para.DisplayParaValue = BitConverter.ToDouble(readBuffer, 0).ToString(CultureInfo.InvariantCulture);
								break;
							case ECMParameterType.Float:
								para.RestoreValue = BitConverter.GetBytes(BitConverter.ToSingle(readBuffer, 0));
								para.DisplayParaValue = BitConverter.ToSingle(readBuffer, 0).ToString(CultureInfo.InvariantCulture);
								break;
						}
					}
					return true;
				}
				return false;
			}
			catch
			{
				IsReading = false;
				throw;
			}
		}


		/// <summary>
		/// Liest den Parameter aus dem Steuergerät aus und schreibt seinen value
		/// in den gegebenen übergebenen generischen string.
		/// </summary>
		/// <param name="paraName">der auszulesende Parameter</param>
		/// <param name="paraType">der Typ des Parameters</param>
		/// <param name="value">Das generische object, in das der wert geschrieben werden soll.<para/>
		/// </param>
		public bool ReadParameter(string paraName, ECMParameterType paraType, ref object value)
		{
			try
			{
				if (deviceConnected && paraName.Length > 0)
				{
					byte[] readBuffer = (paraType == ECMParameterType.String) ? (new byte[1600]) : (new byte[8]);
					///Lese Parameter
					IsReading = true;
					if (ReadSyncData(connection.Handle, paraName, readBuffer, 1000) == -1)
					{
						IsReading = false;
						//holePara-Fehlerinformation
						ErrorInformation info = new ErrorInformation();
						GetLastErrorInformation(ref info);
						myEventHandler(this, new EventArgs(EventDefinition.DebugMessage) { EventDescription = StringTable.GetString(650) + info.GetMessage(), Source = OptionState.DataLinkAccess });
						return false;
					}
					else
					{
						IsReading = false;
						switch (paraType)
						{
							case ECMParameterType.String:
								value = Encoding.ASCII.GetString(readBuffer).Trim('\0');
								break;
							case ECMParameterType.Int:
								value = BitConverter.ToInt32(readBuffer, 0).ToString(CultureInfo.InvariantCulture);
								break;
							case ECMParameterType.Uint:
								value = BitConverter.ToUInt32(readBuffer, 0).ToString(CultureInfo.InvariantCulture);
								break;
							case ECMParameterType.Double:
								value = BitConverter.ToDouble(readBuffer, 0).ToString(CultureInfo.InvariantCulture);
								break;
							case ECMParameterType.Float:
								value = BitConverter.ToSingle(readBuffer, 0).ToString(CultureInfo.InvariantCulture);
								break;
							case ECMParameterType.Byte:
								// Byte yields the lowest byte of the first four as a boxed byte.
								// All other cases yield a string. Types without a case leave value
								// untouched.
								value = BitConverter.GetBytes(BitConverter.ToInt32(readBuffer, 0))[0];
								break;
						}
					}
					return true;
				}
				return false;
			}
			catch
			{
				IsReading = false;
				throw;
			}
		}

		/// <summary>
		/// Gibt an, ob eine Verbindung zum Gerät besteht.
		/// </summary>
		public bool IsConnected
		{
			get { return deviceConnected; }
		}

		#endregion

		#region Start/Stop Polling, Schreibe Events
		/// <summary>
		/// Aktiviert den Event-Monitor (EDM). Dieser kann im weiteren Verlauf benutzt werden,
		/// um die gleiche Liste von Parametern (edmNames) in Abhängigkeit vom Fahrzustand zu
		/// überwachen (z.B. anzeigen und in die Datei logFilePath) zu schreiben.
		/// </summary>
		/// <param name="edmNames">die Liste von Parameternamen, die überwacht werden sollen</param>
		/// <param name="logFilePath">die logFilePath muss immer angegeben werden, auch wenn nicht in
		/// Datei geschrieben werden soll. Die Datei wird in diesem Fall allerdings
		/// nicht erstellt. Im Fall einer StringList ohne Datenlogging in Datei gibt man nur
		/// einen leeren String an. 
		/// Im Fall für das Einvaluelesen aus Datei kann die logFilePath auch im Ganzen leer gelassen werden, es 
		/// wird dann nichts in die Datei reingeschrieben.
		/// </param>
		/// <exception cref="InvalidOperationException">Wird geworfen, falls eine ungültige Operation aufgerufen wird</exception>
		/// <exception cref="ArgumentException">Wird geworfen, falls ein ungültiges Argument übergeben wird</exception>
		/// <returns></returns>
		public bool StartEDMEvent(string[] edmNames, string logFilePath)
		{
			if (deviceConnected == false)
			{
				return false;
			}
			int listLength = edmNames.Length;

			for (int i = 0; i < listLength; ++i)
			{
				// Trims the caller's array in place.
				edmNames[i] = edmNames[i].Trim();
			}

			// Creates the directory and an empty log file in advance when a path is given. An
			// empty path means monitoring without a log file.
			if (!string.IsNullOrEmpty(logFilePath) && File.Exists(logFilePath) == false)
			{
				string logDirectory = Path.GetDirectoryName(logFilePath);
				if (!string.IsNullOrEmpty(logDirectory) && Directory.Exists(logDirectory) == false)
				{
					Directory.CreateDirectory(logDirectory);
				}
				FileStream fs = File.Create(logFilePath);
				fs.Close();
			}

			// The returned id is kept in startEndID. -1 means setup failed and nothing has to be
			// stopped.
			startEndID = SetupEDMMon(connection.Handle, edmNames, listLength, logFilePath);

			if (startEndID == -1)
			{
				//hole letzte Fehlerinformation
				ErrorInformation info = new ErrorInformation();
				GetLastErrorInformation(ref info);
				myEventHandler(this, new EventArgs(EventDefinition.DebugMessage) { EventDescription = StringTable.GetString(720) + info.GetMessage(), Source = OptionState.DataLinkAccess });
				return false;
			}

			// If starting fails, startEndID stays set, so StopEDMEvent will still call StopEDMMon
			// for it.
			if (StartEDMMon(connection.Handle, startEndID) == -1)
			{
				//hole letzte Fehlerinformation
				ErrorInformation info = new ErrorInformation();
				GetLastErrorInformation(ref info);
				myEventHandler(this, new EventArgs(EventDefinition.DebugMessage) { EventDescription = StringTable.GetString(784) + info.GetMessage(), Source = OptionState.DataLinkAccess });
				return false;
			}

			return true;
		}

		/// <summary>
		/// Deaktiviert den Event-Monitor gestartet mit der Methode <see cref="StartEDMEvent"/>
		/// </summary>
		/// <remarks>Die zugehörige DLA-Methode ist immer erfolgreich.</remarks>
		public void StopEDMEvent()
		{
			// While disconnected, startEndID is left as it is.
			if (deviceConnected == false)
			{
				return;
			}
			// Nothing was set up, or it was already stopped. Resetting to -1 below makes a second
			// call a no-op.
			if (startEndID == -1)
			{
				return;
			}
			StopEDMMon(connection.Handle, startEndID);
			startEndID = -1;
		}


		/// <summary>
		/// Startet einen "Schreibvorgang" auf dem Steuergerät
		/// </summary>
		/// <returns>false falls ein Fehler aufgetreten ist, true falls alles korrekt läuft</returns>
		public bool StartWriteParameter()
		{
			if (!deviceConnected)
			{
				return false;
			}

			///Start write operation
			byte[] inputdata = new byte[1];
			// A one-byte array is passed with a size of 0. A return value of 0 means success.
			return (NativeExecuteOperation(connection.Handle, StringTable.GetString(848), inputdata, 0) == 0);
		}


		/// <summary>
		/// Führt eine Operation auf dem Steuergerät aus
		/// </summary>
		/// <param name="operation">Name der Operation</param>
		/// <param name="operationArguments">Parameter der Operation (z.B. ein "Schreibtyp" (Reset, 0 Byte), Resetart (2/3 Byte) oder ein 4-Byte Startadresse, etc..)</param>
		/// <returns>TRUE = Erfolg FALSE = Fehler</returns>
		public bool ExecuteOperation(string operation, byte[] operationArguments)
		{
			if (!deviceConnected)
			{
				return false;
			}

			// The size argument is the length of operationArguments, 0 when there are none. A
			// return value of 0 means success.
			return (NativeExecuteOperation(connection.Handle, operation, operationArguments, (operationArguments == null) ? 0u : (uint)operationArguments.Length) == 0);
		}



		/// <summary>
		/// Schreibt einen Parameter-Modelvalue (ECMTestStep) aufs Steuergerät
		/// </summary>
		/// <param name="para">Das Parameter-Modelobjekt. Soll das Restorewert gesetzt werden, dann wird die RestoreEigenschaft verwendet</param>
		/// <param name="isRestore">Legt fest, ob der Wert restored wird (true) oder ob ein ganz normaler Wert geschrieben wird (false)</param>
		/// <returns>TRUE = Erfolg FALSE = Fehler</returns>
		public bool WriteParameter(ECMTestStep para, bool isRestore)
		{
			if (deviceConnected)
			{
				// The size sent is always the length of RestoreValue, even when WriteValue is
				// written. RestoreValue must therefore be set first, normally by a prior
				// ReadParameter, and WriteValue must have the same length.
				if (WriteData(connection.Handle, para.ParaName, isRestore ? para.RestoreValue : para.WriteValue, (ushort)para.RestoreValue.Length) == 0)
				{
					return true;
				}
				ErrorInformation info = new ErrorInformation();
				GetLastErrorInformation(ref info);
				myEventHandler(this, new EventArgs(EventDefinition.DebugMessage) { EventDescription = StringTable.GetString(886) + info.GetMessage(), Source = OptionState.DataLinkAccess });
			}
			return false;
		}

		#endregion

		#endregion

	}
}
