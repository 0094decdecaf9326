/*
 * Copies one desktop file to an emulator device from the console. Main loads the platform data
 * store and collects every emulator-startup device from platforms not marked hidden into a shared
 * list. It then either prints that list numbered from 1, or takes a 1-based index and a path,
 * connects to the chosen device and sends the file under its bare file name. LoadAllPlatforms must
 * run before ListPlatforms or the connection step, since it fills DeviceList and sets the store
 * that supplies transports and startups. ProgressCallback prints transfer progress and the final
 * outcome.
 */
using System;
using Microsoft.VisualStudio.DeviceConnectivity;
using System.Collections;
using System.IO;
using System.Diagnostics;

namespace OpenNetCF.Utils
{
	class EmuCpy
	{
		/// <summary>
		/// Devices in the order they were found; entry i is shown to the user as ID i+1.
		/// </summary>
		static ArrayList DeviceList;

		static private ConnectionManagerServer srv;
		/// <summary>
		/// Set by LoadAllPlatforms; its transports and startups are passed on when the connection
		/// server is built.
		/// </summary>
		static IConManDataStore		store;

		[STAThread]
		static void Main(string[] args)
		{
			DeviceList = new ArrayList();

			Logo();

			if (args.Length == 0)
			{
				// no arguments. Print diagnostics and quit
				Usage();
			}
			else 
			{
				LoadAllPlatforms();

				if (args[0] == "-p")
				{
					// -p parameter was passed: list all platform IDs
					ListPlatforms();
				}
				else
				{
					// Any first argument other than "-p" needs exactly two arguments, a device ID
					// and a file path; any other count prints usage and exits.
					if (args.Length != 2)
					{
						Usage();
						return;
					}

					int			ID				= 0;
					string		FullFilePath	= args[1];
					// Only the name part is sent as the remote name, so a path like
					// C:\work\app.exe arrives as app.exe.
					string		FileName		= Path.GetFileName(FullFilePath);

					try {
						ID = int.Parse(args[0]);
					} 
					catch (FormatException)
					{
						Console.WriteLine("Parameter 1 should be a number\r\n");
						return;
					}

					// IDs are 1-based, so with 3 devices only 1 to 3 pass, and ID 2 selects
					// DeviceList[1].
					if (ID < 1 || ID > DeviceList.Count)
					{
						Console.WriteLine("Device ID is out of range\r\nValid device IDs are:\r\n");
						ListPlatforms();
					}
					else
					{
						if (!File.Exists(FullFilePath))
						{
							Console.WriteLine("File {0} does not exist\r\n", FullFilePath);
						}
						else
						{
							IDevice device;

							// good device ID passed. Let's go!

							// we can scan the device list here:
							device = DeviceList[ID - 1] as IDevice;

							srv = new ConnectionManagerServer(device, store.Transports, store.Startups);

							Console.WriteLine("Establishing connection with {0}...\r\n", device.Name);

							if (!srv.EstablishConnection())
							{
								Console.WriteLine("Unable to establish device connection\r\n");
							}
							else
							{
								Console.WriteLine("...done\r\n");

								// connection successful. Continue and perform the file transfer
								// overwrite if the file exists
								QUEUING_ACTION		qa;
								CUSTOM_ATTRIBUTE	ca = 0;

								// When the server reports the name already exists, the transfer is
								// queued with overwrite; otherwise no queuing action is set.
								if (srv.FileExists(FileName))
									qa = QUEUING_ACTION.QAC_OVERWRITE;
								else
									qa = QUEUING_ACTION.QAC_NONE;
								
								// send file to the device
								try {
									srv.SendFile(FullFilePath, FileName, qa, ca, new ProgressCallback());
								} 
								catch(Exception ex)
								{
									Debug.WriteLine(ex.ToString());
									Console.WriteLine("Failed to copy file\r\n");
								}

							}
						}
					}
					
				}
			}
		}

		static void Logo()
		{
			Console.WriteLine("Desktop-to-emulator file copy utility\r\nCopyright 2003 Jane Doe\r\n");
		}

		static void Usage()
		{
			Console.WriteLine("Usage:\r\n\tEmuCpy platformID filename\r\n");
			Console.WriteLine("To see platform list:\r\n\tEmuCpy -p");
		}

		static void ListPlatforms()
		{
			int ID = 0;
			foreach (IDevice device in DeviceList)
			{
				Console.WriteLine("{0}. {1}", ++ID, device.Name);
			}
		}

		static void LoadAllPlatforms()
		{
			ConMan	con = new ConMan();
			con.Initialize();

			store = con.DataStore;

			LoadPlatforms(store);
		}
		
		static void LoadPlatforms(IConManDataStore store)
		{
			IPlatformContainer container = store.Platforms;


			// Numbers only the debug output and starts at 0, unlike the 1-based IDs shown to the
			// user.
			int counter = 0;

			foreach (IPlatform pl in container.EnumeratePlatforms())
			{
				// Platforms whose "UserListed" property is "no" are skipped entirely, so their
				// devices never get an ID.
				if (pl.FindProperty("UserListed") == "no")
				{
					// "hidden" platform
					continue;
				}


				Debug.WriteLine("{0}", pl.Name);
				
				foreach(string name in pl.EnumeratePropertyNames()) 
					Debug.WriteLine(string.Format("{0}: {1}", name, pl.FindProperty(name)));

				// Only devices whose "CurrentStartup" property matches "emulator" are added to
				// DeviceList.
				foreach (IDevice dev in pl.EnumerateMatchingDevicesAnd(new string[] {"CurrentStartup"}, new string[] {"emulator"}))
				{
					Debug.WriteLine(string.Format("{0}. {1}", counter++, dev.Name));
					DeviceList.Add(dev);

					foreach(string name in dev.EnumeratePropertyNames()) 
						Debug.WriteLine(string.Format("{0}: {1}", name, dev.FindProperty(name)));
				}

			}

		}


	}

	// this is a very basic callback class
	class ProgressCallback: ICallback
	{
		/// <summary>
		/// Makes the "Copied 00%" prefix print once, so each later update can back up over the last
		/// three characters.
		/// </summary>
		bool bFirst = true;
		public bool ReportDownloadAction(DOWNLOAD_ACTION action, uint hResult, string szLocalPath, string szRemotePath, ulong dwSize)
		{
			switch (action)
			{
				case DOWNLOAD_ACTION.DOWNLOAD_ACTION_PROGRESS:
					FileInfo fi = new FileInfo(szLocalPath);
					if (bFirst) 
					{
						Console.Write("Copied 00%");
						bFirst = false;
					}
					// Three backspaces erase the previous two digits and the percent sign; the
					// percentage is the bytes reported against the local file length, e.g. 512 of
					// 2048 bytes prints 25%.
					Console.Write("\b\b\b{0:00}%", (long)(100 * dwSize) / fi.Length);
					break;
				case DOWNLOAD_ACTION.DOWNLOAD_ACTION_COMPLETE:
					Console.WriteLine("\r\nFile copy completed\r\n");
					break;
				case DOWNLOAD_ACTION.DOWNLOAD_ACTION_FAILED:
					Console.WriteLine("\r\nFile copy failed. hr = {0:X}\r\n", hResult);
					break;
			}

			return true;
		}

		public bool ReportConnectionAction(Microsoft.VisualStudio.DeviceConnectivity.CONNECTION_ACTION action, uint hResult, string szServer)
		{
			return false;
		}
	}

}
