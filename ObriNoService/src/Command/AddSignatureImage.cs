/*
 * Stores an uploaded signature image in the app-data "signatures" folder and announces it. Execute
 * creates the folder if missing and resolves the requested name inside it. Any file already there
 * is deleted before the new bytes are written. It then sends SignatureImageAdded and returns the
 * file's resolved name and full path. The injected session does no work here and is only disposed.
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
	public class AddSignatureImage : CommandBase<AddSignatureImageArgs, AddSignatureImageArgs.Response, AddSignatureImageImpl>
	{
		public override string Name
		{
			get { return AddSignatureImageArgs.Command; }
		}
	}

	public class AddSignatureImageImpl : CommandImplBase<AddSignatureImageArgs, AddSignatureImageArgs.Response>
	{
		private readonly IMessenger _messenger;
		private readonly ISession _nhSession;
		
		public AddSignatureImageImpl(ISession nhSession, IMessenger messenger)
		{
			_nhSession = nhSession;
			_messenger = messenger;
		}

		#region overrides of CommandImpleBase<AddPromoterImageArgs,AddPromoterImageArgs.Response>

		public override AddSignatureImageArgs.Response Execute(AddSignatureImageArgs args)
		{
			// Signatures are kept apart from report images, in their own app-data folder.
			var imgPath = new DirectoryInfo(PrivenexFolders.GetAppDataPath("signatures"));
			if(!imgPath.Exists)
				imgPath.Create();
			var fileInfo = GetFileInFolder(imgPath, args.FileName);
			// Any earlier signature with the same name is removed before the new file is created.
			if(fileInfo.Exists)
                fileInfo.Delete();
			
			using (var writer = fileInfo.Create())
			{
				// ImageData must not be null. The whole array is written, then flushed before the
				// stream closes.
				writer.Write(args.ImageData, 0, args.ImageData.Length);
				writer.Flush();
			}

			// The notification carries the name as requested, not the resolved path.
			_messenger.Send(new SignatureImageAdded
			{
				FileName = args.FileName,
			});

			return Success(new AddSignatureImageArgs.Response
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
		/// Returns the combined path only if its full form still starts with the folder path plus a
		/// separator. Names that climb out with ".." or that are rooted throw ArgumentException.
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
