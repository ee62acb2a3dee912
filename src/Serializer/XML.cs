using System;
using System.IO;
using System.Xml.Serialization;

namespace caltatra.DevTools.Serializer
{
	/// <summary>
	/// Stores objects in XML files and reads them back (XmlSerializer).
	/// </summary>
	public static class XML
	{
		/// <summary>
		/// Reads the object stored in the file. On failure _obj is the type's default and
		/// _error tells why.
		/// </summary>
		public static bool LoadFromXML<T>(string _path, out T _obj, out string _error)
		{
			_obj = default(T);
			_error = string.Empty;
			try
			{
				using (FileStream stream = new FileStream(_path, FileMode.Open, FileAccess.Read))
				{
					_obj = (T)new XmlSerializer(typeof(T)).Deserialize(stream);
				}
				return true;
			}
			catch (Exception ex)
			{
				_obj = default(T);
				_error = ex.InnerException != null ? ex.Message + " " + ex.InnerException.Message : ex.Message;
				return false;
			}
		}

		/// <summary>
		/// Writes the object to the file, replacing it. On failure _error tells why.
		/// </summary>
		public static bool SaveToXML<T>(string _path, T _obj, out string _error)
		{
			_error = string.Empty;
			try
			{
				using (FileStream stream = new FileStream(_path, FileMode.Create, FileAccess.Write))
				{
					new XmlSerializer(typeof(T)).Serialize(stream, _obj);
				}
				return true;
			}
			catch (Exception ex)
			{
				_error = ex.InnerException != null ? ex.Message + " " + ex.InnerException.Message : ex.Message;
				return false;
			}
		}
	}
}
