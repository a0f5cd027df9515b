/*
 * Stores an uploaded report image in the app-data "images" folder and announces it by file name.
 * Execute creates the folder if needed and resolves the requested name inside it. It writes the
 * bytes, sends ReportImageAdded with the name as requested, and returns the resolved name and full
 * path. No database work happens, and the session is only disposed.
 */
using System;
using System.IO;
using ObriNo.Core;
using ObriNo.Core.Infrastructure;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using RaceManagement.Core.Extensions;
using NHibernate;

namespace ObriNoService.Command
{
	/// <summary>
	/// The AddReportImage command is carried out by AddPromoterImageImpl.
	/// </summary>
	public class AddReportImage : CommandBase<AddReportImageArgs, AddReportImageArgs.Response, AddPromoterImageImpl>
	{
		public override string Name
		{
			get { return AddReportImageArgs.Command; }
		}
	}

	public class AddPromoterImageImpl : CommandImplBase<AddReportImageArgs, AddReportImageArgs.Response>
	{
		private readonly IMessenger _messenger;
		/// <summary>
		/// Used only by Dispose.
		/// </summary>
		private readonly ISession _nhSession;
		
		public AddPromoterImageImpl(ISession nhSession, IMessenger messenger)
		{
			_nhSession = nhSession;
			_messenger = messenger;
		}

		#region overrides of CommandImpleBase<AddPromoterImageArgs,AddPromoterImageArgs.Response>

		public override AddReportImageArgs.Response Execute(AddReportImageArgs args)
		{
			var imgPath = new DirectoryInfo(PrivenexFolders.GetAppDataPath("images"));
			if(!imgPath.Exists)
				imgPath.Create();
			var fileInfo = GetFileInFolder(imgPath, args.FileName);
			
			// FileInfo.Create replaces an existing file of the same name, so a second upload
			// overwrites the first.
			using (var writer = fileInfo.Create())
			{
				// ImageData must not be null. The whole array is written.
				writer.Write(args.ImageData, 0, args.ImageData.Length);
				writer.Flush();
			}

			_messenger.Send(new ReportImageAdded
			{
				FileName = args.FileName,
			});

			return Success(new AddReportImageArgs.Response
			{
				ImageInfo = new ImageInfo{Name = fileInfo.Name, FullPath = fileInfo.FullName}
			});
		}

		public override void Dispose()
		{
			_nhSession.Dispose();
			base.Dispose();
		}
		#endregion

		/// <summary>
		/// Resolves fileName under folder and rejects any result outside it, comparing without
		/// regard to case. The trailing separator on basePath stops a sibling folder such as
		/// "images2" from passing as a prefix match. A name such as "..\x.png" resolves to the
		/// parent folder and throws ArgumentException. A rooted name also fails, because
		/// Path.Combine then returns that name unchanged.
		/// </summary>
		private static FileInfo GetFileInFolder(DirectoryInfo folder, string fileName)
		{
			var basePath = folder.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			var fileInfo = new FileInfo(Path.Combine(folder.FullName, fileName));
			if (!fileInfo.FullName.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
				throw new ArgumentException("Invalid file name " + fileName);
			return fileInfo;
		}
	}
}
