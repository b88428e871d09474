using System;
using SoundPPCLibray;

namespace Example
{
	/// <summary>
	/// Plays a short beep once and a hum over and over, mixed, until the beep has ended.
	/// </summary>
	class Program
	{
		static void Main()
		{
			SoundStorage.SoundPlayer = new SoundPlayer();
			SoundPlayer player = SoundStorage.SoundPlayer;
			Console.WriteLine("HasSoundHandle: " + player.HasSoundHandle);

			// The sound files lie beside SoundPPCLibray.dll.
			SoundStorage storage = new SoundStorage();
			storage.AddSound("beep", "beep.wav", false);
			storage.AddSound("hum", "hum.wav", true);
			MySound beep = storage["beep"];
			MySound hum = storage["hum"];

			Console.WriteLine("Play hum: " + player.Play(hum));
			Console.WriteLine("Play beep: " + player.Play(beep));
			Console.WriteLine("Wait beep: " + player.Wait(beep));
			Console.WriteLine("Stop hum: " + player.Stop(hum));
			Console.WriteLine("Wait hum: " + player.Wait(hum));

			player.Dispose();
			storage.Dispose();
		}
	}
}
