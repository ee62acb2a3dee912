/*
 * Writes log lines into a WinForms TextBox from any thread, moving onto the control's UI thread
 * when needed. Depending on LastLineTop, lines go either at the bottom with auto-scroll or at the
 * top. Once the text grows past MaxLength, it is cleared and the program information is written
 * again before the next line.
 */
namespace caltatra.DevTools.Logging
{
    using System;
    using System.Windows.Forms;
    using caltatra.DevTools.DataStructures;
    using caltatra.DevTools.HostControl;

    public class WinFormsTextBoxLogger
    {
        TextBox m_textBox;
        public bool Enabled;
        public bool LastLineTop;
        public int MaxLength;
        public GeneralProgramInformation GeneralInfo;

        public WinFormsTextBoxLogger(TextBox _tb, bool _enabled, bool _lastLineTop, int _maxTextBoxLength, GeneralProgramInformation _generalInfo)
        {
            m_textBox = _tb;
            Enabled = _enabled;
            LastLineTop = _lastLineTop;
            MaxLength = _maxTextBoxLength;
            GeneralInfo = _generalInfo;
        }

        ~WinFormsTextBoxLogger()
        {
            m_textBox = null;
        }

        /// <summary>
        /// Only this method switches the box to multi-line with both scroll bars; the constructor
        /// stores the box as it is given.
        /// </summary>
        public void SetTextBox(TextBox _tb)
        {
            m_textBox = _tb;
            if (m_textBox != null)
            {
                m_textBox.Multiline = true;
                m_textBox.ScrollBars = ScrollBars.Both;
            }
        }

        /// <summary>
        /// Each entry goes through AddLine, so nothing is written while Enabled is false. With
        /// LastLineTop set, the entries end up in reverse order, with OS Version first.
        /// </summary>
        public void AddGeneralInfo()
        {
            if (GeneralInfo != null)
            {
                AddLine(string.Format("Company: {0}", GeneralInfo.Company));
                AddLine(string.Format("SW Name: {0}", GeneralInfo.SW_Name));
                AddLine(string.Format("SW Version: {0}", GeneralInfo.SW_Version));
                AddLine(string.Format("SW BuildDate: {0}", GeneralInfo.SW_BuildDate));
                AddLine(string.Format("SW StartTime: {0}", GeneralInfo.SW_StartTime));
                AddLine(string.Format("Lib Version: {0}", GeneralInfo.Lib_Version));
                AddLine(string.Format("CR Version: {0}", GeneralInfo.CR_Version));
                AddLine(string.Format("OS Platform: {0}", GeneralInfo.OS_Platform));
                AddLine(string.Format("OS Version: {0}", GeneralInfo.OS_Version));
            }
        }

        public void AddLine(string _txt)
        {
            if (!Enabled)
                return;

            try
            {
                if (m_textBox != null)
                {
                    // Invoke blocks until the UI thread has run AddLine again with the same text,
                    // and that call then takes the else branch.
                    if (m_textBox.InvokeRequired)
                    {
                        m_textBox.Invoke(new SetTextDelegate(AddLine), new object[] { _txt });
                    }
                    else  // It's on the same thread, no need to invoke
                    {

                        // The check is made before adding, so the text can exceed MaxLength by one
                        // line. With MaxLength at 15000, a box holding 15001 characters is cleared
                        // first.
                        if (m_textBox.Text.Length > this.MaxLength)
                        {
                            m_textBox.Text = string.Empty;
                            this.AddGeneralInfo();
                            // After the general info, this supplies the line break in front of the
                            // new text.
                            if (!LastLineTop)
                                m_textBox.Text += "\r\n";
                        }
                        else if (!LastLineTop)
                            m_textBox.Text += "\r\n";

                        // Bottom mode puts a line break before each line, so a box that starts
                        // empty begins with a blank line.
                        if (!LastLineTop)
                        {
                            m_textBox.Text += _txt;
                            m_textBox.SelectionStart = m_textBox.Text.Length;
                            m_textBox.ScrollToCaret();
                        }
                        else
                        {
                            m_textBox.Text = _txt + "\r\n" + m_textBox.Text;
                        }
                    }

                }
            }
            catch (System.Exception)  // lookout for exceptions (especially when using multi-threading)
            {
            }
        }

        /// <summary>
        /// Like the finalizer, this only drops the reference. The TextBox itself is not disposed,
        /// and later AddLine calls do nothing.
        /// </summary>
        public void Dispose()
        {
            m_textBox = null;
        }

        private delegate void SetTextDelegate(string text);
    }
}
