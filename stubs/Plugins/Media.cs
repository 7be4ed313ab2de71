// Stand-in for Plugin.Media: picking a photo answers with the file the host or a test hands in for the next pick
// (CrossMedia.PickedPhotoPath), else as cancelled (null).
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
	public class MediaFile
	{
		public MediaFile(string path) { Path = path; }
		public string Path { get; }
		public Stream GetStream() => File.OpenRead(Path);
	}
}

namespace Plugin.Media
{
	public class MediaImplementation
	{
		public Task<MediaFile> PickPhotoAsync()
		{
			var path = CrossMedia.PickedPhotoPath;
			CrossMedia.PickedPhotoPath = null;
			return Task.FromResult(string.IsNullOrEmpty(path) ? null : new MediaFile(path));
		}
	}

	public static class CrossMedia
	{
		// Settable by the host or a test: the photo the user picks next (one pick); null means the user cancels.
		public static string PickedPhotoPath { get; set; }
		public static MediaImplementation Current { get; } = new MediaImplementation();
	}
}
