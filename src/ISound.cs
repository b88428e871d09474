/*
 * Contracts for a player that loads, plays, stops and waits on MySound objects, and for readers
 * that supply sample bytes by offset.
 */
using System;
using System.IO;
namespace SoundPPCLibray
{
	public interface ISound : IDisposable
	{
		bool HasSoundHandle
		{
			get;
		}
		object CreateSoundBuffer(Stream stream);
		void DisposeSoundBuffer(object data);
		bool Play(MySound sound);
		bool Play(MySound sound, bool restart);
		bool Stop(MySound sound);
		bool Wait(MySound sound);
	}
	public interface MySoundReader : IDisposable
	{
		int Size();
		bool Read(byte[] destination, int byte_offset, int byte_size);
	}
}
