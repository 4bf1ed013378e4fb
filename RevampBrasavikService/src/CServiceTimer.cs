/*
 * Timer callback that runs one import pass per tick, logging its start and end and turning any
 * exception into a logged error.
 */
using System.Diagnostics;

namespace RevampBrasavikService
{
	class CServiceTimer
	{
		/// <summary>
		/// Set while a pass runs; a tick that finds it set returns at once, without logging a start
		/// or a finish.
		/// </summary>
		private bool m_Processing = false;
		private bool Processing
		{
			get { return m_Processing; }
			set { m_Processing = value; }
		}

		public CServiceTimer ()
		{
			Processing = false;
		}

		public void OnTimer (object stateInfo)
		{
			if (Processing)
			{
				return;
			}

			Processing = true;

			CLogEvent evt = new CLogEvent();
			evt.LogEvent(CLogEvent.EventMessage.nTIMER_START, EventLogEntryType.Information);

			try
			{
				CBrasavikXfer brasavikXfer = new CBrasavikXfer();

				brasavikXfer.ImportData();
			}
			catch (System.Exception exc)
			{
				evt.EventMessages[(int)CLogEvent.EventMessage.nDETAIL_MESSAGE] = exc.Message;
				evt.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Error);
			}
			finally
			{
				// Cleared whatever happened above, so the next tick runs.
				Processing = false;
			}
			// Logged after the flag is cleared, even when the import failed.
			evt.LogEvent(CLogEvent.EventMessage.nTIMER_DONE, EventLogEntryType.Information);
		}
	}
}
