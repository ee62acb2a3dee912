using System;
using System.IO;
using System.Windows.Forms;
using caltatra.DevTools.Communication.PCanBusControl;
using caltatra.DevTools.HostControl;
using caltatra.DevTools.HostControl.Settings;

namespace BusHost
{
	/// <summary>
	/// One multiline text box showing the screen log of the bus controller.
	/// </summary>
	public class BusHostForm : Form
	{
		private TextBox m_TextBox;
		private PCanBusController m_Controller;

		public BusHostForm()
		{
			Text = "BusHost";
			Width = 900;
			Height = 600;
			m_TextBox = new TextBox();
			m_TextBox.Multiline = true;
			m_TextBox.ReadOnly = true;
			m_TextBox.Dock = DockStyle.Fill;
			Controls.Add(m_TextBox);

			// Creates the controller from the settings files (it throws when its port cannot open) and
			// hands it the text box and the program information.
			PCanLoggingSettings loggingSettings = PCanLoggingSettings.Load();
			m_Controller = new PCanBusController(PCanSettings.Load(), loggingSettings, UdpListenerSettings.Load());

			GeneralProgramInformation generalInfo = new GeneralProgramInformation(
				"caltatra",
				"BusHost",
				typeof(Program).Assembly.GetName().Version.ToString(),
				DateTime.UtcNow,
				File.GetLastWriteTimeUtc(typeof(Program).Assembly.Location).ToString("yyyy-MM-dd"));

			m_Controller.ProcessLogger.SetScreenTextBox(m_TextBox);
			m_Controller.ProcessLogger.SetGeneralInformation(m_Controller.LocalPcanAddress, generalInfo);
			if (loggingSettings.LogUdpSettings.SystemInfoLogEnable && m_Controller.ProcessLogger.LogUdp != null)
			{
				m_Controller.ProcessLogger.LogUdp.SetGeneralInfo(m_Controller.LocalPcanAddress, generalInfo);
			}
		}

		/// <summary>
		/// Starts detection once the window is there.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			m_Controller.Initialize();
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			m_Controller.Dispose();
			base.OnFormClosed(e);
		}
	}
}
