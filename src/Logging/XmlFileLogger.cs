using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

using caltatra.DevTools.HostControl;

namespace caltatra.DevTools.Logging
{
	/// <summary>
	/// Writes objects as XML into log files on a thread of its own, every ThreadIdleTime_ms, and
	/// once more when disposed. Each file is one XML document with the root DocumentName, the
	/// general information first; it stays well-formed after each write.
	/// </summary>
	public class XmlFileLogger : FileLogger
	{
		/// <summary>
		/// The name of the root element of each file.
		/// </summary>
		public string DocumentName;

		// an element start (Name set) or the XML of an object
		private class Item
		{
			internal string Name;
			internal string Xml;
		}

		private List<Item> m_items = new List<Item>();
		private object m_lock = new object();
		private string m_element;
		private string m_tail;
		private string m_root;

		/// <summary>
		/// A logger into the program's folder, not started.
		/// </summary>
		public XmlFileLogger()
			: base(".xml")
		{
			DocumentName = "NewDocument";
		}

		/// <summary>
		/// Names the root element of the files started from now on.
		/// </summary>
		public void StartDocument(string _documentName)
		{
			DocumentName = _documentName;
		}

		/// <summary>
		/// Ends the element started before, if any, and starts a new one; the objects added
		/// next go into it.
		/// </summary>
		public void StartElement(string _elementName)
		{
			Item item = new Item();
			item.Name = _elementName;
			Add(item);
		}

		/// <summary>
		/// Adds the object, as XmlSerializer writes it, to the element started last.
		/// </summary>
		public void AddObject(object _obj)
		{
			Item item = new Item();
			item.Xml = ToXml(_obj);
			Add(item);
		}

		private void Add(Item _item)
		{
			if (m_dispose)
				return;

			bool first;
			lock (m_lock)
			{
				first = m_items.Count == 0;
				m_items.Add(_item);
			}
			if (first && LedOnWhenDataToLog)
				LEDControl.TurnLEDon(LED);
		}

		private static string ToXml(object _obj)
		{
			XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
			ns.Add(string.Empty, string.Empty);
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.OmitXmlDeclaration = true;
			settings.Indent = true;
			StringBuilder sb = new StringBuilder();
			using (XmlWriter writer = XmlWriter.Create(sb, settings))
			{
				new XmlSerializer(_obj.GetType()).Serialize(writer, _obj, ns);
			}
			return sb.Append("\r\n").ToString();
		}

		protected override void Write()
		{
			List<Item> items;
			lock (m_lock)
			{
				if (m_items.Count == 0)
					return;
				items = m_items;
				m_items = new List<Item>();
			}

			try
			{
				StringBuilder body = new StringBuilder();
				string element = m_element;
				foreach (Item item in items)
				{
					if (item.Name == null)
					{
						body.Append(item.Xml);
						continue;
					}
					if (element != null)
						body.AppendFormat("</{0}>\r\n", element);
					body.AppendFormat("<{0}>\r\n", item.Name);
					element = item.Name;
				}

				DateTime now = DateTime.Now;
				bool fresh = m_files.Select(LoggingPath, FolderNewEachDay, FileNameStrFormat, FileDateTimeStrFormat, FileExtension, File_MAXLENGTH, FileMaxTimeDuration, Encoding.UTF8.GetByteCount(body.ToString()), now)
					|| m_tail == null || !File.Exists(m_files.FilePath);
				if (!LogFiles.MakeRoom(LoggingPath, FileExtension, Folder_MAXSIZE, Folder_OverwriteWhenFull, Encoding.UTF8.GetByteCount(GetHead(fresh) + body.ToString() + GetTail(element, fresh))))
					throw new IOException("Logging folder full");

				// the current file may have been the oldest and gone
				fresh = fresh || !File.Exists(m_files.FilePath);
				string tail = GetTail(element, fresh);
				byte[] bytes = Encoding.UTF8.GetBytes(GetHead(fresh) + body.ToString() + tail);
				using (FileStream stream = new FileStream(m_files.FilePath, fresh ? FileMode.Create : FileMode.Open, FileAccess.Write))
				{
					if (!fresh)
						stream.Position = stream.Length - Encoding.UTF8.GetByteCount(m_tail);
					stream.Write(bytes, 0, bytes.Length);
					stream.SetLength(stream.Position);
				}
				if (fresh)
					m_root = DocumentName;
				m_element = element;
				m_tail = tail;
			}
			catch
			{
				// the items stay for the next try
				lock (m_lock)
				{
					m_items.InsertRange(0, items);
				}
				return;
			}

			if (LedBlinkWhenLogged)
				LEDControl.BlinkLED(LED);
			else if (LedOnWhenDataToLog && m_items.Count == 0)
				LEDControl.TurnLEDoff(LED);
		}

		// the start of a new file: declaration, root, general information and the element open
		private string GetHead(bool _fresh)
		{
			if (!_fresh)
				return string.Empty;

			StringBuilder head = new StringBuilder();
			head.AppendFormat("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<{0}>\r\n", DocumentName);
			if (GeneralInfo != null)
				head.Append(ToXml(GeneralInfo));
			if (m_element != null)
				head.AppendFormat("<{0}>\r\n", m_element);
			return head.ToString();
		}

		// the end of a file: the element open and the root
		private string GetTail(string _element, bool _fresh)
		{
			return (_element != null ? string.Format("</{0}>\r\n", _element) : string.Empty) + string.Format("</{0}>\r\n", _fresh ? DocumentName : m_root);
		}
	}
}
