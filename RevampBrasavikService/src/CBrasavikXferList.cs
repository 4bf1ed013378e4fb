/*
 * Fetches session data for each queued patient from a REST API over one HttpClient and saves it
 * record by record through an Oracle connection. QueueTransfer hands DoWork to a thread pool
 * thread, and DoWork starts ProcessXferItems and sets the caller's event when that task finishes.
 * ProcessXferItems sends one GET per item, ValidateLookupResponse checks the reply, and
 * ProcessCPAPData maps each session to a CCPAP record and saves it. All three share m_lStatusCode
 * and m_strStatusComment, which each step resets or overwrites, so the values left after a run
 * reflect only the last step that wrote them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using DataAccess;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using DalvaNo;
using System.Configuration;

namespace RevampBrasavikService
{
	/// <summary>
	/// Work list of CBrasavikXferItem entries. The status fields below are shared by all items, and
	/// each step overwrites them.
	/// </summary>
	class CBrasavikXferList : ArrayList
	{
		/// <summary>
		/// 0 means the last step succeeded and 1 means it failed; ValidateLookupResponse also sets
		/// -1 when a successful reply carries no patient data.
		/// </summary>
		private long m_lStatusCode = 0;
		private string m_strStatusComment = String.Empty;

		/// <summary>
		/// Both are fixed at construction and applied to the HttpClient in ProcessXferItems; the
		/// credentials string goes into the Basic Authorization header as given, with no encoding
		/// done here.
		/// </summary>
		private string m_strBaseAddress = String.Empty;
		private string m_strCredentials = String.Empty;

		public CBrasavikXferList(string strBaseAddress, string strCredentials)
		{
			// Only preallocates room for 100 items; the list still grows past that if more are
			// added.
			Capacity = 100;

			m_lStatusCode = 0;
			m_strStatusComment = String.Empty;

			m_strBaseAddress = strBaseAddress;
			m_strCredentials = strCredentials;
		}

		/// <summary>
		/// The event travels as the work item's state and is set only after ProcessXferItems has
		/// finished, so a caller can wait on it to know the run is over.
		/// </summary>
		public void QueueTransfer (ManualResetEvent handle)
		{
			ThreadPool.QueueUserWorkItem(new WaitCallback(DoWork), handle);
		}

		/// <summary>
		/// Starts the async run and signals the waiting caller when it ends, however it ends. The
		/// pool thread isn't blocked meanwhile, so the run's continuations always find one.
		/// </summary>
		public void DoWork(Object state)
		{
			ManualResetEvent mrh = (ManualResetEvent)state;
			ProcessXferItems().ContinueWith(task => mrh.Set());
		}

		/// <summary>
		/// Items are handled one after another over a single DB connection and a single HttpClient.
		/// A failure in one item's response is logged and the loop moves on to the next item. Any
		/// other exception, such as an HttpRequestException or a timeout, is logged and ends the
		/// loop for all remaining items.
		/// </summary>
		private async Task ProcessXferItems ()
		{
			CLogEvent evt = new CLogEvent();
			string strEvtMsg = String.Empty;
			DataAccess.CDataConnection cnn = null;
			string strCnnString = String.Empty;
			bool blnAudit = true;
			string strApiUri = String.Empty;
			CLookupMainResponse retLookPatient = null;
			
			m_lStatusCode = 0;
			m_strStatusComment = String.Empty;

			//
			//	DB Connection
			try
			{
				// The connection string name depends on the environment: with APP_TARGET_ENV set
				// to TEST, the entry looked up is DBConnString_TEST.
				string strConnForEnv = "DBConnString_" + ConfigurationManager.AppSettings["APP_TARGET_ENV"];
				// A missing entry throws ConfigurationErrorsException naming the key, which the
				// catch below turns into status 1 and an early return before any connection or
				// HTTP work.
				strCnnString = ConfigurationManager.ConnectionStrings[strConnForEnv]?.ConnectionString ?? throw new ConfigurationErrorsException(strConnForEnv);
				// Auditing stays on only when AUDIT is exactly "1"; a missing or different value
				// turns it off, overriding the true default.
				blnAudit = (ConfigurationManager.AppSettings["AUDIT"] == "1" ? true : false);
			}
			catch (ConfigurationErrorsException exc)
			{
				if (exc != null)
				{
					m_lStatusCode = 1;
					m_strStatusComment = evt.EventMessages[(int)CLogEvent.EventMessage.nERROR_THREAD_CONFIG_FILE];

					evt.LogEvent(CLogEvent.EventMessage.nERROR_THREAD_CONFIG_FILE, EventLogEntryType.Error);

					return;
				}
			}

			cnn = new DataAccess.CDataConnection();
			// A failed connect returns before the HttpClient is created, so no item is processed
			// and nothing needs closing.
			if (cnn.Connect(strCnnString, (long)CDataConnection.DATABASE_TYPE.ORACLE, blnAudit) == false)
			{
				m_lStatusCode = 1;
				m_strStatusComment = evt.EventMessages[(int)CLogEvent.EventMessage.nERROR_CONNECTING_DB];

				evt.LogEvent(CLogEvent.EventMessage.nERROR_CONNECTING_DB, EventLogEntryType.Error);

				return;
			}

			//
			//	API HTTP client.
			//
			HttpClient client = new HttpClient();

			try
			{
				// A malformed base address throws here; the general catch logs it, every item is
				// skipped, and the finally still disposes the client.
				client.BaseAddress = new Uri(m_strBaseAddress);
				client.DefaultRequestHeaders.Accept.Clear();
				client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
				client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", m_strCredentials);

				HttpResponseMessage retGet = null;
			
				//
				//	Loop thru the work items and process them.
				for (int i = 0; i < this.Count; i++)
				{
					CBrasavikXferItem itemXfer = (CBrasavikXferItem)this[i];
					// Entries are cast to CBrasavikXferItem, so any other type stored in the list
					// throws InvalidCastException and ends the loop; null entries are skipped.
					if (itemXfer != null)
					{
						strApiUri = "v1/patients/{0}/data/sessions?noOfDays={1}&endDate={2}";
						// Example: ExternalID A1 and DaysGap 7 give
						// v1/patients/A1/data/sessions?noOfDays=7&endDate= followed by ProcessDate
						// in its default string form, resolved against the base address.
						strApiUri = String.Format(strApiUri, itemXfer.ExternalID, itemXfer.DaysGap, itemXfer.ProcessDate);
						// Exceptions from the request itself, such as HttpRequestException or a
						// timeout, are not caught inside the loop and end processing for all
						// remaining items.
						retGet = await client.GetAsync(strApiUri);
						if (retGet.IsSuccessStatusCode)
						{
							// This try also covers ProcessCPAPData, so a deserialization failure
							// or an exception while saving is logged and the loop continues with
							// the next item.
							try
							{
								retLookPatient = await retGet.Content.ReadAsAsync<CLookupMainResponse>();
								//
								//	Determine if there are values for the xfer.
								if (ValidateLookupResponse(itemXfer.ExternalID, ref retLookPatient) == true)
								{
									// The connection and logger are passed by ref so every item
									// shares the one open connection and logger; ProcessCPAPData
									// does not replace them.
									ProcessCPAPData(itemXfer.PatientID, itemXfer.ExternalID, retLookPatient.Response.patientData.sessionData, ref cnn, ref evt);
								}
								else
								{
									// Only status 1 is logged as a warning; status -1 (a
									// successful reply without patient data) is skipped without
									// any log entry.
									if (m_lStatusCode == 1)
									{
										// The detail slot of the message table is overwritten with
										// the format text, the validation comment and the external
										// ID before logging.
										evt.EventMessages[(int)CLogEvent.EventMessage.nDETAIL_MESSAGE] = evt.EventMessages[(int)CLogEvent.EventMessage.nINVALID_FORMAT_RESPONSE] + " " + m_strStatusComment + " Reference " + itemXfer.ExternalID + ".";
										evt.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Warning);
									}
								}
							}
							catch (Exception exc)
							{
								if (exc != null)
								{
									m_lStatusCode = 1;
									m_strStatusComment = evt.EventMessages[(int)CLogEvent.EventMessage.nERROR_READING_ASYNC];

									evt.LogEvent(CLogEvent.EventMessage.nERROR_READING_ASYNC, EventLogEntryType.Error);
								}
							}
						}
						else
						{
							// A non-success HTTP status is logged without the item's ID, and the
							// loop moves on to the next item.
							m_lStatusCode = 1;
							m_strStatusComment = evt.EventMessages[(int)CLogEvent.EventMessage.nUNSUCCESS_RESPONSE];

							evt.LogEvent(CLogEvent.EventMessage.nUNSUCCESS_RESPONSE, EventLogEntryType.Error);
						}
					}
				}
			}
			catch (HttpRequestException exc)
			{
				if (exc != null)
				{
					m_lStatusCode = 1;

					strEvtMsg = "HttpRequestException";
					m_strStatusComment = strEvtMsg;

					evt.EventMessages[(int)CLogEvent.EventMessage.nDETAIL_MESSAGE] = strEvtMsg;
					evt.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Error);
				}
			}
			catch (Exception exc)
			{
				// The exception's own message becomes the status comment, so that text is what
				// remains in the status fields after the run.
				m_lStatusCode = 1;
				m_strStatusComment = exc.Message;

				evt.EventMessages[(int)CLogEvent.EventMessage.nDETAIL_MESSAGE] = exc.Message;
				evt.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Error);
			}
			finally
			{
				if (client != null)
				{
					client.Dispose();
				}
			}

			try
			{
				// The connection is closed only after the client is disposed and every item is
				// done; errors on close are logged but leave the status fields untouched.
				cnn.Close();
			}
			catch (InvalidOperationException exc)
			{
				if (exc != null)
				{
					evt.LogEvent(CLogEvent.EventMessage.nERROR_CLOSING_DB_CONN, EventLogEntryType.Error);
				}
			}
			catch (Exception exc)
			{
				if (exc != null)
				{
					evt.LogEvent(CLogEvent.EventMessage.nERROR_CLOSING_DB_CONN, EventLogEntryType.Error);
				}
			}
		}

		/// <summary>
		/// Walks the reply level by level and returns true only when responseDesc is exactly
		/// SUCCESS, patientData exists, its ecn equals the requested external ID and sessionData is
		/// present. Each failing level sets status 1 with its own comment, except a missing
		/// patientData, which sets -1 with an empty comment. The reply is taken by ref, but the
		/// method never reassigns it.
		/// </summary>
		private bool ValidateLookupResponse (string strExternalID, ref CLookupMainResponse mainRespLookPatient)
		{
			bool blnRetVal = false;

			// Reset first, so a status left by the previous item or save never carries into this
			// check.
			m_lStatusCode = 0;
			m_strStatusComment = String.Empty;

			if (mainRespLookPatient != null)
			{
				if (mainRespLookPatient.Response != null)
				{
					if (mainRespLookPatient.Response.responseDesc == "SUCCESS")
					{
						if (mainRespLookPatient.Response.patientData != null)
						{
							// Rejects a reply that belongs to a different patient; the string
							// comparison is exact and case-sensitive.
							if (mainRespLookPatient.Response.patientData.ecn == strExternalID)
							{
								if (mainRespLookPatient.Response.patientData.sessionData != null)
								{
									blnRetVal = true;
								}
								else
								{
									m_lStatusCode = 1;
									m_strStatusComment = "No session data received.";

									blnRetVal = false;
								}
							}
							else
							{
								m_lStatusCode = 1;
								m_strStatusComment = "ECN from response did not match.";

								blnRetVal = false;
							}
						}
						else
						{
							m_lStatusCode = -1; //	No patient data validation needed to be done.

							blnRetVal = false;
						}
					}
					else
					{
						m_lStatusCode = 1;
						m_strStatusComment = "BRASAVIK AVX> " + mainRespLookPatient.Response.responseDesc;

						blnRetVal = false;
					}
				}
				else
				{
					m_lStatusCode = 1;
					m_strStatusComment = "Incomplete response receive (level 2)";

					blnRetVal = false;
				}
			}
			else
			{
				m_lStatusCode = 1;
				m_strStatusComment = "Incomplete response receive (level 1)";

				blnRetVal = false;
			}

			return blnRetVal;
		}

		/// <summary>
		/// Builds one CCPAP per session and saves it. Each nested block is copied only when
		/// present, so a missing section leaves those CCPAP fields at their defaults. The first
		/// save that sets a non-zero status logs an error and returns, so later sessions of this
		/// patient are not saved, while the caller goes on to its next item.
		/// </summary>
		private void ProcessCPAPData(string strPatientID, string strExternalID, List<CSessionData> lstSessionData, ref DataAccess.CDataConnection cnn, ref CLogEvent evt)
		{
			foreach (CSessionData sessionDt in lstSessionData)
			{
				CCPAP objCPAP = new CCPAP();
				objCPAP.PatientID = strPatientID;
				objCPAP.ExternalID = strExternalID;
				objCPAP.TherapyDate = sessionDt.sessionDate;
				objCPAP.ReceiptTime = sessionDt.receiptTime;

				if (sessionDt.deviceID != null)
				{
					objCPAP.DeviceMode = sessionDt.deviceID.mode;
					if (sessionDt.deviceID.device != null)
					{
						objCPAP.DeviceSerialNo = sessionDt.deviceID.device.serialNo;
						objCPAP.DeviceType = sessionDt.deviceID.device.deviceType;
						objCPAP.DeviceTypeDesc = sessionDt.deviceID.device.deviceTypeDesc;
					}
				}

				if (sessionDt.set != null)
				{
					objCPAP.SettingPress = sessionDt.set.press;
					objCPAP.SettingMaxPress = sessionDt.set.maxPress;
					objCPAP.SettingMinPress = sessionDt.set.minPress;
					objCPAP.SettingEPRType = sessionDt.set.EPRType;
					objCPAP.SettingEPRLevel = sessionDt.set.EPRLevel;
					objCPAP.SettingODIThreshold = sessionDt.set.ODIThreshold;
					objCPAP.SettingIBREnable = sessionDt.set.iBREnable;
					objCPAP.SettingEPAPAutoEnable = sessionDt.set.EPAPAutoEnable;
					objCPAP.SettingIPAP = sessionDt.set.IPAP;
					objCPAP.SettingEPAP = sessionDt.set.EPAP;
					objCPAP.SettingAutoSetResponse = sessionDt.set.autosetResponse;
					objCPAP.SettingMinEPAP = sessionDt.set.minEPAP;
					objCPAP.SettingMaxEPAP = sessionDt.set.maxEPAP;
					objCPAP.SettingMinPS = sessionDt.set.minPS;
					objCPAP.SettingMaxPS = sessionDt.set.maxPS;
				}

				if (sessionDt.clinicalMetrics != null)
				{
					objCPAP.SpontTriggBreaths = sessionDt.clinicalMetrics.spontTriggBreaths;
					objCPAP.SpontCycledBreaths = sessionDt.clinicalMetrics.spontCycledBreaths;
					if (sessionDt.clinicalMetrics.tgtIPAP != null)
					{
						objCPAP.TGTIPAP_95 = sessionDt.clinicalMetrics.tgtIPAP.ninetyfive;
						objCPAP.TGTIPAP_50 = sessionDt.clinicalMetrics.tgtIPAP.median;
						objCPAP.TGTIPAP_MAX = sessionDt.clinicalMetrics.tgtIPAP.max;
					}
					if (sessionDt.clinicalMetrics.tgtEPAP != null)
					{
						objCPAP.TGTEPAP_95 = sessionDt.clinicalMetrics.tgtEPAP.ninetyfive;
						objCPAP.TGTEPAP_50 = sessionDt.clinicalMetrics.tgtEPAP.median;
						objCPAP.TGTEPAP_MAX = sessionDt.clinicalMetrics.tgtEPAP.max;
					}
					if (sessionDt.clinicalMetrics.leak != null)
					{
						objCPAP.LEAK_95 = sessionDt.clinicalMetrics.leak.ninetyfive;
						objCPAP.LEAK_50 = sessionDt.clinicalMetrics.leak.median;
						objCPAP.LEAK_MAX = sessionDt.clinicalMetrics.leak.max;
					}
					if (sessionDt.clinicalMetrics.respRate != null)
					{
						objCPAP.RESPRATE_95 = sessionDt.clinicalMetrics.respRate.ninetyfive;
						objCPAP.RESPRATE_50 = sessionDt.clinicalMetrics.respRate.median;
						objCPAP.RESPRATE_MAX = sessionDt.clinicalMetrics.respRate.max;
					}
					if (sessionDt.clinicalMetrics.ieRatio != null)
					{
						objCPAP.IERATIO_95 = sessionDt.clinicalMetrics.ieRatio.ninetyfive;
						objCPAP.IERATIO_50 = sessionDt.clinicalMetrics.ieRatio.median;
						objCPAP.IERATIO_MAX = sessionDt.clinicalMetrics.ieRatio.max;
					}
					if (sessionDt.clinicalMetrics.minuteVent != null)
					{
						objCPAP.MINUTEVENT_95 = sessionDt.clinicalMetrics.minuteVent.ninetyfive;
						objCPAP.MINUTEVENT_50 = sessionDt.clinicalMetrics.minuteVent.median;
						objCPAP.MINUTEVENT_MAX = sessionDt.clinicalMetrics.minuteVent.max;
					}
					if (sessionDt.clinicalMetrics.tidalVol != null)
					{
						objCPAP.TIDALVOL_95 = sessionDt.clinicalMetrics.tidalVol.ninetyfive;
						objCPAP.TIDALVOL_50 = sessionDt.clinicalMetrics.tidalVol.median;
						objCPAP.TIDALVOL_MAX = sessionDt.clinicalMetrics.tidalVol.max;
					}
					if (sessionDt.clinicalMetrics.SPO2 != null)
					{
						objCPAP.SPO2_95 = sessionDt.clinicalMetrics.SPO2.ninetyfive;
						objCPAP.SPO2_50 = sessionDt.clinicalMetrics.SPO2.median;
						objCPAP.SPO2_MIN = sessionDt.clinicalMetrics.SPO2.min;
						objCPAP.SPO2_minBelow88 = sessionDt.clinicalMetrics.SPO2.minutesBelow88percent;
						objCPAP.SPO2_secBelowDYNAT = sessionDt.clinicalMetrics.SPO2.secondsBelowDynamicThreshold;
					}
					if (sessionDt.clinicalMetrics.alveolarVentilation != null)
					{
						objCPAP.ALVEOLARVENT_95 = sessionDt.clinicalMetrics.alveolarVentilation.ninetyfive;
						objCPAP.ALVEOLARVENT_50 = sessionDt.clinicalMetrics.alveolarVentilation.median;
						objCPAP.ALVEOLARVENT_MAX = sessionDt.clinicalMetrics.alveolarVentilation.max;
					}
				}

				if (sessionDt.respEvents != null)
				{
					objCPAP.AHI = sessionDt.respEvents.AHI;
					objCPAP.HI = sessionDt.respEvents.HI;
					objCPAP.AI = sessionDt.respEvents.AI;
					objCPAP.OAI = sessionDt.respEvents.OAI;
					objCPAP.CAI = sessionDt.respEvents.CAI;
					objCPAP.UAI = sessionDt.respEvents.UAI;
					objCPAP.ODI = sessionDt.respEvents.ODI;
					objCPAP.CSR = sessionDt.respEvents.CSR;
					objCPAP.RERA = sessionDt.respEvents.RERA;
				}

				if (sessionDt.patientInterface != null)
				{
					objCPAP.Humidifier = sessionDt.patientInterface.humidifier;
					objCPAP.HeatedTube = sessionDt.patientInterface.heatedTube;
					objCPAP.AMBHumidity = sessionDt.patientInterface.ambHumidity;
				}

				if (sessionDt.usage != null)
				{
					objCPAP.MinOfUse = sessionDt.usage.duration;

					// Mask-on and mask-off times are paired by index, and only when both lists
					// exist with equal counts; for example, 3 on times and 2 off times add no
					// usage rows at all.
					if (sessionDt.usage.maskOn != null && sessionDt.usage.maskOff != null)
					{
						if (sessionDt.usage.maskOn.Count == sessionDt.usage.maskOff.Count)
						{
							for (int i = 0; i < sessionDt.usage.maskOn.Count; i++)
							{
								CCPAPUsage objCPAPUsa = new CCPAPUsage();
								objCPAPUsa.MaskOn = sessionDt.usage.maskOn[i];
								objCPAPUsa.MaskOff = sessionDt.usage.maskOff[i];

								objCPAP.Usage.Add(objCPAPUsa);
							}
						}
					}
				}

				// MinOfUse is compared as text, so only a value of exactly "0" is skipped; a value
				// such as "0.0" is still saved.
				if (objCPAP.MinOfUse != "0")
				{
					// Save writes its result into the shared status fields, which the next line
					// checks.
					objCPAP.Save(ref cnn, ref m_lStatusCode, ref m_strStatusComment);
					if (m_lStatusCode != 0)
					{
						evt.LogEvent(CLogEvent.EventMessage.nERROR_CPAP_SAVE_FAILED, EventLogEntryType.Error);

						return;
					}
				}
			}
		}
	}
}
