// Stand-in for Visual Studio's device connectivity library (ConMan), which no package registry serves.
// The datastore is a plain XML file whose path the CONMAN_DATASTORE environment variable gives;
// the attributes of a Platform or Device element are its properties. The emulator is a plain
// stand-in: the folder named after the device, beside the datastore file, is its file system,
// and the emulator is running while that folder exists.
using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace Microsoft.VisualStudio.DeviceConnectivity
{
	public enum QUEUING_ACTION
	{
		QAC_NONE,
		QAC_OVERWRITE
	}

	public enum CUSTOM_ATTRIBUTE
	{
	}

	public enum DOWNLOAD_ACTION
	{
		DOWNLOAD_ACTION_PROGRESS,
		DOWNLOAD_ACTION_COMPLETE,
		DOWNLOAD_ACTION_FAILED
	}

	public enum CONNECTION_ACTION
	{
	}

	public interface ICallback
	{
		bool ReportDownloadAction(DOWNLOAD_ACTION action, uint hResult, string szLocalPath, string szRemotePath, ulong dwSize);
		bool ReportConnectionAction(CONNECTION_ACTION action, uint hResult, string szServer);
	}

	public interface IDevice
	{
		string Name { get; }
		string FindProperty(string name);
		IEnumerable EnumeratePropertyNames();
	}

	public interface IPlatform
	{
		string Name { get; }
		string FindProperty(string name);
		IEnumerable EnumeratePropertyNames();
		IEnumerable EnumerateMatchingDevicesAnd(string[] names, string[] values);
	}

	public interface IPlatformContainer
	{
		IEnumerable EnumeratePlatforms();
	}

	public interface IConManDataStore
	{
		IPlatformContainer Platforms { get; }
		object Transports { get; }
		string Startups { get; }
	}

	public class ConMan
	{
		IConManDataStore store;

		public void Initialize()
		{
			store = new XmlDataStore(Environment.GetEnvironmentVariable("CONMAN_DATASTORE"));
		}

		public IConManDataStore DataStore
		{
			get { return store; }
		}
	}

	class XmlDataStore : IConManDataStore, IPlatformContainer
	{
		XmlDocument xml = new XmlDocument();
		string folder;

		public XmlDataStore(string path)
		{
			xml.Load(path);
			folder = Path.GetDirectoryName(Path.GetFullPath(path));
		}

		public IPlatformContainer Platforms
		{
			get { return this; }
		}

		// the one transport is this machine's file system: there is none to choose
		public object Transports
		{
			get { return null; }
		}

		// the folder in which the emulators' folders stand
		public string Startups
		{
			get { return folder; }
		}

		public IEnumerable EnumeratePlatforms()
		{
			ArrayList platforms = new ArrayList();
			foreach (XmlElement element in xml.SelectNodes("/DataStore/Platform"))
				platforms.Add(new Platform(element));
			return platforms;
		}
	}

	// a device, or the base of a platform: an element of the datastore
	class Element : IDevice
	{
		protected XmlElement xml;

		public Element(XmlElement xml)
		{
			this.xml = xml;
		}

		public string Name
		{
			get { return FindProperty("Name"); }
		}

		public string FindProperty(string name)
		{
			XmlAttribute attribute = xml.Attributes[name];
			return attribute == null ? null : attribute.Value;
		}

		public IEnumerable EnumeratePropertyNames()
		{
			ArrayList names = new ArrayList();
			foreach (XmlAttribute attribute in xml.Attributes)
				names.Add(attribute.Name);
			return names;
		}
	}

	class Platform : Element, IPlatform
	{
		public Platform(XmlElement xml) : base(xml)
		{
		}

		// the devices whose every named property equals the value at the same index
		public IEnumerable EnumerateMatchingDevicesAnd(string[] names, string[] values)
		{
			ArrayList devices = new ArrayList();
			foreach (XmlElement element in xml.SelectNodes("Device"))
			{
				Element device = new Element(element);
				int i = 0;
				while (i < names.Length && device.FindProperty(names[i]) == values[i])
					i++;
				if (i == names.Length)
					devices.Add(device);
			}
			return devices;
		}
	}

	public class ConnectionManagerServer
	{
		string folder;

		public ConnectionManagerServer(IDevice device, object transports, string startups)
		{
			folder = Path.Combine(startups, device.Name);
		}

		public bool EstablishConnection()
		{
			return Directory.Exists(folder);
		}

		public bool FileExists(string name)
		{
			return File.Exists(Path.Combine(folder, name));
		}

		// a local file that can't be read throws; a failure on the device is reported with its HRESULT
		public void SendFile(string szLocalPath, string szRemotePath, QUEUING_ACTION action, CUSTOM_ATTRIBUTE attribute, ICallback callback)
		{
			string target = Path.Combine(folder, szRemotePath);
			byte[] buffer = new byte[65536];
			ulong sent = 0;
			uint hResult = 0;
			int count;

			using (FileStream source = File.OpenRead(szLocalPath))
			{
				try
				{
					if (action != QUEUING_ACTION.QAC_OVERWRITE && File.Exists(target))
						throw new IOException(target + " exists", unchecked((int)0x80070050));

					using (FileStream copy = new FileStream(target, FileMode.Create))
					{
						while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
						{
							copy.Write(buffer, 0, count);
							sent += (ulong)count;
							callback.ReportDownloadAction(DOWNLOAD_ACTION.DOWNLOAD_ACTION_PROGRESS, 0, szLocalPath, szRemotePath, sent);
						}
					}
				}
				catch (Exception ex)
				{
					hResult = (uint)ex.HResult;
				}
			}

			callback.ReportDownloadAction(hResult == 0 ? DOWNLOAD_ACTION.DOWNLOAD_ACTION_COMPLETE : DOWNLOAD_ACTION.DOWNLOAD_ACTION_FAILED, hResult, szLocalPath, szRemotePath, sent);
		}
	}
}
