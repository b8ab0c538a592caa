using System;
using System.IO;
using Azure.Storage.Blobs;
using AlraNia.LogWriter;

namespace AlraNia.EasyFolderLib
{
	public static class BlobImage
	{
		// Uploads the stream as block blob blobName into the container of the storage that VersionCheck hands out.
		public static bool UploadImage(Stream Image, string blobName, string storageAccess, string container, EfWorkItem Item, string publicKey)
		{
			// Upload overwrites any blob of the same name. Any failure is logged with the local
			// file name and returned as false, never thrown.
			try
			{
				BlobContainerClient Container = new BlobContainerClient(storageAccess, container);
				Container.GetBlobClient(blobName).Upload(Image, true);
				return true;
			}
			catch (Exception e)
			{
				Logger.Write(String.Format("Blob upload failure: {0} ({1}) to container {2}." + "\n" + "          Msg={3}", blobName, Item.FileName, container, e.Message));
				return false;
			}
		}
	}
}
