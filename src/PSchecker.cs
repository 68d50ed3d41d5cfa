/*
 * Moves a PostScript file into a fresh GUID-named subfolder, reads the owner from its %%For header
 * comment and grants that owner full control of the folder. It then passes the new path to a
 * listener over .NET Remoting IPC. Check must run before Send, because Send uses the moved path
 * and the owner name that Check stores in fields. If the remoting call fails, the path is written
 * to a marker file in a directory read from HKLM, and an exception is still thrown.
 */
using System;
using System.Text;
using System.IO;
using ps2epsListener;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Text.RegularExpressions;
using System.Diagnostics;
using Microsoft.Win32;

namespace dnppodps2eps
{
	class PSChecker
	{
		/// <summary>
		/// Owner name parsed from the %%For line, empty until GetPSInfo finds one.
		/// </summary>
		string username = "";
		string psfile = "";
		string regSubKey = @"SOFTWARE\DORDARIO\DPP\";
		string regName = "Temporary";

		public PSChecker()
		{
		}

		public bool Check(string arg)
		{
			psfile = arg;

			// A missing path is retried with .ps appended but not checked again, so a file that is
			// still missing fails at the Move below.
			if(!File.Exists(psfile))
			{
				psfile += ".ps";
			}

            FileInfo tFileInfo = new FileInfo(psfile);

			psfile = tFileInfo.FullName;
			string psFilePath = tFileInfo.FullName;
			// Each call gets its own folder beside the source, e.g. C:\spool\job.ps moves to
			// C:\spool\<guid>\job.ps.
			string workDir = Guid.NewGuid().ToString();
            string psFileName = Path.GetFileName(psfile);
            string psDir = Path.GetDirectoryName(psfile);
 			
           
			psDir = Path.Combine(psDir, workDir);
            Directory.CreateDirectory(psDir);

			psfile = Path.Combine(psDir , psFileName);
			File.Move(psFilePath, psfile);

			// Parsing runs after the move, so on failure the file stays inside the new folder.
			if(!GetPSInfo())
			{
				throw new Exception("Argument exception. File not found. or illegal document.");
			}
            // Grants full control of the new folder to the account named in the document header.
            AccessControl.SetAccessRuleDir(psDir, username);
			return true;
		}

		public bool Send()
		{ 
			string tempUsername  = System.Environment.UserName;

			IpcClientChannel client = new IpcClientChannel();

			try
			{
				if(tempUsername == null)
					tempUsername = "";
			
				bool backup = false;
				// Any process user name with characters other than ASCII letters and digits, e.g.
				// "j.doe", selects the fixed backup_PS2EPS endpoint. The per-user endpoint is
				// built from the document's owner name.
				if(!Regex.IsMatch(tempUsername, @"^[a-zA-Z0-9]+$", RegexOptions.IgnoreCase))
				{
					backup = true;
				}
				
				ChannelServices.RegisterChannel(client, (object)client is ISecurableChannel);

				ListenMessage message = null;
            
				if(backup) 
				{
					Trace.WriteLine("use backup name");
					message = (ListenMessage)Activator.GetObject(
						typeof(ListenMessage), "ipc://backup_PS2EPS/message");
				}
				else 
				{
					Trace.WriteLine("use creator name (" + username + ")");
					message = (ListenMessage)Activator.GetObject(
						typeof(ListenMessage), "ipc://" + username + "_PS2EPS/message");
				}
            
				// Activator.GetObject only creates a proxy, so a listener that is not running
				// causes the failure here, on the first call.
				message.Call( psfile );
			}
			catch (Exception e)
			{
				try
				{
					// Errors from the fallback are ignored, so the remoting failure is what gets
					// reported.
					SendBackup(tempUsername, psfile);
				}
				catch
				{ 
				}
				throw new Exception("not started print manager. (" + e.Message + ")");
			}
			finally
			{
				// Unregistering in finally frees the channel even when the call throws.
				ChannelServices.UnregisterChannel(client);
			}
            return true;
        }

		private void SendBackup(string userName, string psFile )
        {
            // Markers are named after the process user, e.g. alice.making then alice.maked. An
            // empty registry value leaves the path relative to the current directory.
            string psFilePathMking = Path.Combine( GetWorkDirFromRegistry() , userName + ".making" );
            string psFilePathMked =  Path.ChangeExtension( psFilePathMking, ".maked" );

            // Old markers are cleared first because File.Move fails when the destination exists.
            FileDelete(psFilePathMking);
            FileDelete(psFilePathMked);

            using ( StreamWriter writer = new StreamWriter(psFilePathMking) )
            {
                writer.Write(psFile);
            }
            // Writing under .making and renaming afterwards makes a .maked file appear only once
            // its content is written.
            File.Move(psFilePathMking, psFilePathMked);
        }

		private void FileDelete(string filePath)
        {
            try 
            {
                File.Delete(filePath);
            }
            catch
            {
            }
        }

		private string GetWorkDirFromRegistry()
		{
			string result= "";

			using (RegistryKey localkey = Registry.LocalMachine.OpenSubKey(regSubKey,false))
			{
				if (localkey == null)
				{
					return "";
				}
				// A missing key or value both yield an empty string.
				result =(string)localkey.GetValue(regName, "");
			}

			return result;
		}
	
		private bool GetPSInfo()
		{
			bool result = false;

			if ( !File.Exists(psfile) )
            {
                return false;
            }

			// Scans the header only, stopping at the first %%For line or at %%EndComments.
			using ( StreamReader reader = new StreamReader(psfile, Encoding.ASCII) )
			{
				while(!reader.EndOfStream)
				{
					string line = reader.ReadLine();
           
					// IndexOf equal to 0 is a case-insensitive starts-with test, so %%For and
					// %%FOR both match.
					if(line.IndexOf("%%FOR",StringComparison.CurrentCultureIgnoreCase) == 0)
					{
						string[] splited = line.Split(':');
						try
						{
							// "%%For: alice" gives "alice". A line with no colon throws here and
							// ends the scan with false, and text after a second colon is dropped.
							username = splited[1].Trim();
							result = true;
							break;
						}
						catch
						{
							break;
						}
					}
					else if (line.IndexOf("%%EndComments", StringComparison.CurrentCultureIgnoreCase) == 0)
					{
						break;
					}
				}
			}
			return result;
		}
	}
}
