// Stand-in for the .NET Compact Framework's Microsoft.WindowsCE.Forms: only the MessageWindow
// and Message that SoundPPCLibray uses. Its Hwnd is a native-callable function taking
// (msg, wParam, lParam); a caller that posts a message through it reaches WndProc.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.WindowsCE.Forms
{
	public struct Message
	{
		public int Msg;
		public IntPtr WParam;
		public IntPtr LParam;
		public IntPtr HWnd;
	}

	public class MessageWindow : IDisposable
	{
		private delegate void PostMessage(int msg, IntPtr wParam, IntPtr lParam);

		// Held by the window, so that the function behind Hwnd stays alive.
		private PostMessage myPost;
		private IntPtr myHwnd;
		private bool myDisposed = false;

		public MessageWindow()
		{
			myPost = new PostMessage(Post);
			myHwnd = Marshal.GetFunctionPointerForDelegate(myPost);
		}

		public IntPtr Hwnd
		{
			get { return myHwnd; }
		}

		private void Post(int msg, IntPtr wParam, IntPtr lParam)
		{
			// Once disposed, what is posted is dropped.
			if (myDisposed)
				return;
			Message m = new Message();
			m.Msg = msg;
			m.WParam = wParam;
			m.LParam = lParam;
			m.HWnd = myHwnd;
			WndProc(ref m);
		}

		protected virtual void WndProc(ref Message m)
		{
		}

		public void Dispose()
		{
			myDisposed = true;
		}
	}
}
