using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

namespace GameLogic
{
	public static class ZipUtility
	{
		/// <summary>
		/// Code page 0 makes the library use the system default code page for entry names.
		/// </summary>
		static ZipUtility()
		{
			ZipStrings.CodePage = 0;
		}

		/// <summary>
		/// Helper function to unpack a zipped recording. Every file in the archive is handed to the write function.
		/// </summary>
		/// <param name="zipBytes">The bytes of the zip archive.</param>
		/// <param name="outDir">The directory the files are written to.</param>
		/// <param name="fileWriteFunc">Writes a file given its path, the entry stream, its size and a buffer.</param>
		/// <returns>The path of the last file unpacked, or null if there was none.</returns>
		public static string UnzipRecording( byte[] zipBytes, string outDir, Action<string, Stream, long, byte[]> fileWriteFunc )
		{
			string lastFilePath = null;
			ZipFile zipFile = null;
			try
			{
				using( var memoryStream = new MemoryStream( zipBytes ) )
				{
					zipFile = new ZipFile( memoryStream );
					foreach( ZipEntry zipEntry in zipFile )
					{
						if( !zipEntry.IsFile )
							continue;

						var entryName = zipEntry.Name;
						var outputPath = Path.Combine( outDir, entryName );
						if( !IsInsideDirectory( outDir, outputPath ) )
							continue;

						var buffer = new byte[4096];
						var zipStream = zipFile.GetInputStream( zipEntry );
						// The write function must consume the stream before the next entry,
						// because the archive is closed when the loop ends.
						lastFilePath = outputPath;
						fileWriteFunc( outputPath, zipStream, zipEntry.Size, buffer );
					}
				}
			}
			finally
			{
				if( zipFile != null )
				{
					// Closing the archive also closes the memory stream, which the using block
					// then disposes again; disposing twice is harmless.
					zipFile.IsStreamOwner = true; // Makes the Close also Close the underlying stream
					zipFile.Close();
				}
			}
			return lastFilePath;
		}

		private static bool IsInsideDirectory( string baseDir, string path )
		{
			// The trailing separator stops a sibling such as "out2" passing as inside "out". The
			// comparison ignores case.
			var fullBase = Path.GetFullPath( string.IsNullOrEmpty( baseDir ) ? "." : baseDir );
			var separator = Path.DirectorySeparatorChar.ToString();
			if( !fullBase.EndsWith( separator ) )
				fullBase += separator;
			var fullPath = Path.GetFullPath( path );
			return fullPath.StartsWith( fullBase, StringComparison.OrdinalIgnoreCase );
		}

		/// <summary>
		/// Helper function to create a zip file from a list of file infos.
		/// </summary>
		/// <param name="outputPath">String to the .zip output file. If it already exists, we will overwrite it.</param>
		/// <param name="fileInfoList">List of <see cref="System.IO.FileInfo"/> items for the files that we will pack.</param>
		public static void CreateZip( string outputPath, FileInfo[] fileInfoList )
		{
			// Create a new zip file-stream.
			var fileStreamOut = File.Create( outputPath );

			// Instantiate an output stream that will cook our zipped file.
			var zipOutputStream = new ZipOutputStream( fileStreamOut );

			// Defines the 'compression quality' for this zip. Possible values range from 0 to 9, with 9 being the highest quality.
			zipOutputStream.SetLevel(3);

			// Loop over our files
			foreach( var fi in fileInfoList )
			{
				// Only the file name is kept, so two files with the same name in different folders
				// produce duplicate entries.
				var entryName = ZipEntry.CleanName( fi.Name );
				var zipEntry = new ZipEntry( entryName )
				{
					DateTime = fi.LastWriteTime,
					Size = fi.Length
				};

				zipOutputStream.PutNextEntry( zipEntry );
				var buffer = new byte[4096];
				using( FileStream fis = File.OpenRead( fi.FullName ) )
				{
					StreamUtils.Copy( fis, zipOutputStream, buffer );
				}
				zipOutputStream.CloseEntry();
			}

			// This will dispose the zip file-stream, but we will no longer
			// be able to use it.
			zipOutputStream.IsStreamOwner = true; // Makes the Close also Close the underlying stream
			zipOutputStream.Close();
		}
	}
}
