using System;
using System.Collections;

namespace SoundPPCLibray
{
	/// <summary>
	/// Storage class for sound objects.
	/// </summary>
	public class SoundStorage : IDisposable
	{
		/// <summary>
		/// This static field is never set in this class. Callers assign the shared player
		/// themselves.
		/// </summary>
		public static SoundPlayer SoundPlayer;

		/// <summary>
		/// Table with sound buffers.
		/// </summary>
		private Hashtable sounds;

		/// <summary>
		/// Initialize the sound storage.
		/// </summary>
		public SoundStorage()
		{
			sounds = new Hashtable();
		}

		/// <summary>
		/// Access sound objects in this storage by using the storage key.
		/// Used to retrieve sound objects.
		/// </summary>
		public MySound this[string key]
		{
			get { return (MySound)sounds[key]; }
		}
				
		/// <summary>
		/// Add a new sound object to the storage from a wav file.
		/// </summary>
		/// <param name="id">Identity of the sound object.</param>
		/// <param name="filename">Name of wav file.</param>
		/// <param name="autorepeat">Repeat playing of the sound.</param>
		public void AddSound(string id, string filename, bool autorepeat)
		{
			// Duplicate identifiers are ignored, and the first sound loaded for an id is kept.
			if (sounds.ContainsKey(id))
				return;

			// CodeBase is the assembly's URI. Everything in its local path before the last
			// directory separator is its folder, and the sound files are expected there.
			string filepath = new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath;
			int lastIndex = filepath.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
			filepath = filepath.Substring(0, lastIndex);
			System.IO.StreamReader sr = new System.IO.StreamReader(System.IO.Path.Combine(filepath, filename));

			// The reader takes over the stream. An invalid file makes the constructor close the
			// stream and throw, and nothing is added.
			MyWavStreamReader soundReader = new MyWavStreamReader(sr.BaseStream); 
			MySound sound = new MySound(id, autorepeat, soundReader);

			sounds.Add(id, sound);
		}

		/// <summary>
		/// Remove all sounds from the storage.
		/// </summary>
		public void ClearSounds()
		{
			// Disposing a reader closes its file. Sounds still in the mixer then fail their reads
			// and stop contributing.
			foreach (MySound sound in sounds.Values)
			{
				if (sound.SoundData != null)
				{
					if (sound.SoundData is IDisposable)
					{
						((IDisposable)sound.SoundData).Dispose();
					}
				}
			}
			sounds.Clear();
		}

		/// <summary>
		/// Dispose storage object and remove all sounds.
		/// </summary>
		public void Dispose()
		{
			ClearSounds();
		}
	}
}
