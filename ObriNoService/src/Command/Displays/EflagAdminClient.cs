/*
 * Drives a networked device over SSH and SFTP. It runs shell commands, reboots the device and
 * waits for it to answer pings again, and copies files in both directions. Every public method
 * builds its own client from one of the two private factories, connects, does its work and lets
 * the using statement dispose the client, so no connection is kept between calls.
 */
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace ObriNoService.Command.Displays
{
	public class EflagAdminClient
	{
		public string RunCommand(IPAddress ipAddress, string commandText)
		{
			// If Execute throws, the Disconnect call is skipped, but disposing the client still
			// closes the connection.
			using var client = GetSshConnection(ipAddress);

			client.Connect();
			var result = client.CreateCommand(commandText).Execute();
			client.Disconnect();

			return result;
		}

		public void Reboot(IPAddress ipAddress, RaceManagement.Timing.Engine.PrivenexEFlagNotificationDisplay eFlagClient)
		{
			using var client = GetSshConnection(ipAddress);
			
			client.Connect();
			// The reboot tears down the SSH session, which can show up as an
			// SshConnectionException. That exception is swallowed so the wait for the device to
			// come back still runs.
			try
			{
				client.CreateCommand("sudo reboot").Execute();
			}
			catch (Renci.SshNet.Common.SshConnectionException)
			{

			}

			System.Threading.Thread.Sleep(5000);

			var count = 0;
			var connected = false;

			var ping = new System.Net.NetworkInformation.Ping();
			// The loop sends up to 120 pings, each with a one-second timeout, and stops at the
			// first successful reply. Only after that reply is the display object pinged.
			while (!connected && count < 120)
			{
				var reply = ping.Send(ipAddress, 1000);
				connected = reply != null && reply.Status == System.Net.NetworkInformation.IPStatus.Success;
				count++;
			}

			if (!connected)
			{
				throw new Exception("Failed to re-connect after 120 seconds");
			}

			eFlagClient.Ping();
		}

		public List<string> GetFiles(IPAddress ipAddress, string remotePath, string localPath, Predicate<string> filter)
		{
			var fileNames = new List<string>();

			using var client = GetSftpConnection(ipAddress);

			client.Connect();

			client.ChangeDirectory(remotePath);

			// The filter sees only bare entry names. Each match is downloaded into localPath,
			// replacing any local file of that name, and its local path is returned in listing
			// order.
			var files = client.ListDirectory(remotePath).Where(x => filter(x.Name));
			foreach (var file in files)
			{
				var newFileName = Path.Combine(localPath, file.Name);

				using var fileStream = File.Create(newFileName);
				client.DownloadFile(file.FullName, fileStream);
				fileNames.Add(newFileName);
			}

			client.Disconnect();

			return fileNames;
		}

		public void UploadFiles(IPAddress ipAddress, string localPath, string remotePath)
		{
			using (var client = GetSftpConnection(ipAddress))
			{
				client.Connect();
				UploadFiles(client, localPath, remotePath);
			}
		}

		/// <summary>
		/// Copies the files first, then recurses into each subfolder and creates that folder
		/// remotely when it is missing. Remote paths are joined with '/', so with remotePath /srv,
		/// img/b.png is written to /srv/img/b.png. Existing remote files are overwritten.
		/// </summary>
		private void UploadFiles(SftpClient client, string localPath, string remotePath)
		{
			var files = Directory.GetFiles(localPath);
			foreach (var filePath in files)
			{
				var fileInfo = new FileInfo(filePath);

				var fileName = fileInfo.Name;
				var remoteFilePath = $"{remotePath}/{fileName}";

				using var fileStream = File.OpenRead(fileInfo.FullName);
				client.Exists(remoteFilePath);
				client.UploadFile(fileStream, remoteFilePath, true);
			}

			var directories = Directory.GetDirectories(localPath);
			foreach (var directory in directories)
			{
				var directoryInfo = new DirectoryInfo(directory);
				var remoteDirectoryPath = remotePath + "/" + directoryInfo.Name;
				if (!client.Exists(remoteDirectoryPath))
				{
					client.CreateDirectory(remoteDirectoryPath);
				}
				UploadFiles(client, directory, remoteDirectoryPath);
			}
		}

		private SshClient GetSshConnection(IPAddress ipAddress)
		{
			var connectionInfo = new ConnectionInfo(ipAddress.ToString(), "pi", new PasswordAuthenticationMethod("pi", "<password>"));
			return new SshClient(connectionInfo);
		}

		private SftpClient GetSftpConnection(IPAddress ipAddress)
		{
			var connectionInfo = new ConnectionInfo(ipAddress.ToString(), "pi", new PasswordAuthenticationMethod("pi", "<password>"));
			return new SftpClient(connectionInfo);
		}
	}
}
