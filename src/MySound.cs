/*
 * Read-only holder that pairs an id and an auto-repeat flag with opaque sound data; SoundPlayer
 * casts that data to MySoundReader and matches playing sounds by reader reference.
 */
namespace SoundPPCLibray
{
	/// <summary>
	/// Sound object which contain the sound data.
	/// </summary>
	public sealed class MySound
	{
		private string myId;
		private object mySoundData;
		private bool			myIsAutoRepeat;

		public string ID
		{
			get { return myId; }
		}

		public bool IsAutoRepeat
		{
			get { return myIsAutoRepeat; }
		}
		
		public object SoundData
		{
			get { return mySoundData; }
		}

		public MySound(string id, bool autoRepeat, object data)
		{
			myId = id;
			mySoundData = data;
			myIsAutoRepeat = autoRepeat;
		}
	}
}
