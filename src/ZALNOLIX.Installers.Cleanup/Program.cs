/*
 * Waits for a given process to exit, then deletes every path listed line by line in a file, and
 * finally schedules its own executable for deletion. Main takes a process id and the list file
 * path; errors are appended to a log beside the executable instead of stopping the run, except
 * where Main returns early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ZALNOLIX.Installers.Cleanup
{
	class Program
	{
		const string CLEANUP_EXE = "ZALNOLIX.Installers.Cleanup.exe";
		const string CLEANUP_ERROR_LOG = "CleanupErrorLog.txt";

		private static void Main(string[] args)
		{
			// Exactly two arguments are required, the process id and then the list file path.
			if(args.Count() != 2)
			{
				Error("Invalid arguement count");
				return;
			}

			string pidStr = args[0];
			int pid;
			if(!int.TryParse(pidStr, out pid))
			{
				Error("No pid given");
				return;
			}

			try
			{
				// The loop spins without sleeping until the process exits; an id with no running
				// process throws ArgumentException, treated as already exited.
				var proc = Process.GetProcessById(pid);
				while(!proc.HasExited)
				{
				}
			}
			catch(ArgumentException)//proc is already exited
			{}
			catch(Exception ex)
			{
				Error(string.Format("Error checking processing with id {0}:\r\n{1}", pid, ex.Message));
			}

			string delListPath = args[1];
			if(!File.Exists(delListPath))
			{
				Error(string.Format("File doesn't exist: {0}", delListPath));
				return;
			}

			var delList = GetDelList(delListPath);

			DeleteFiles(delList);

			try
			{
				SelfCannibalize();
			}
			catch(Exception ex)
			{
				Error(string.Format("Error cleaning up installer: \r\n{0}", ex.Message));
			}
		}

		private static void DeleteFiles(List<string> delList)
		{
			foreach(var item in delList)
			{
				try
				{
					//make sure we don't delete this EXE
					string filename = Path.GetFileName(item);
					// The comparison is case-sensitive, so a listed path naming this exe in
					// different casing is still attempted.
					if (filename != CLEANUP_EXE)
					{
						File.Delete(item);
					}
				}
				catch (Exception ex)
				{
					// A failed delete is logged and the loop moves on to the next entry.
					Error(string.Format("Unable to delete file: {0}\r\nError:\r\n{1}", item, ex.Message));
				}
			}
		}

		private static List<string> GetDelList(string delListFile)
		{
			List<string> delList = new List<string>();
			using (var fs = new FileStream(delListFile, FileMode.Open))
			{
				using (var sr = new StreamReader(fs))
				{
					string item;
					// Every line, blank ones included, becomes one entry.
					while ((item = sr.ReadLine()) != null)
					{
						delList.Add(item);
					}
				}
			}

			return delList;
		}

		private static void Error(string errorText)
		{
			string path = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
			if (path != null)
			{
				File.AppendAllText(Path.Combine(path, CLEANUP_ERROR_LOG), errorText + "\r\n");
			}
		}

		private static void SelfCannibalize()
		{
			// Self-deletion is skipped while a debugger is attached.
			if (Debugger.IsAttached)
			{
				return;
			}

			string myPath = Process.GetCurrentProcess().MainModule.FileName;
			// cmd waits about three seconds through choice's default answer, then deletes the exe;
			// it is started without waiting, so this process can exit and release the file first.
			var processInfo = new ProcessStartInfo()
			{
				//delay so we can close, then delete
				//execution can run succesffuly parallel with batch script
				Arguments = "/C choice /C Y /N /D Y /T 3 & Del \"" + myPath + "\"",
				WindowStyle = ProcessWindowStyle.Hidden,
				CreateNoWindow = true,
				FileName = "cmd.exe"
			};
			Process.Start(processInfo);
		}
	}
}
