// Stand-in for the camera SDK and its one camera, a device these machines lack: its source opens as
// handle 1, and each piece it releases is a picture it makes, a grey 8x8 PGM shaded by its shot count.
using System.Text;

// The SDK's stream: a context, then the procs open, close, read, write, seek and tell. The slots are
// nint, since Mono crashes on a struct field of function-pointer type.
internal struct cdStream
{
	public const uint WritePermission = 2;
	public nint contextH, OpenProc, CloseProc, ReadProc, WriteProc, SeekProc, TellProc;
}

unsafe internal static class CameraSdk
{
	const uint InvalidSource = 1;
	static uint hOpenSource;
	static uint nShots;

	public static uint OpenSource()
	{
		return hOpenSource = 1;
	}

	public static void CloseSource(uint hSource)
	{
		if (hSource == hOpenSource)
		{
			hOpenSource = 0;
		}
	}

	public static uint GetReleasedData(uint hSource, cdStream* pStream)
	{
		if (hSource == 0 || hSource != hOpenSource)
		{
			return InvalidSource;
		}
		uint err, closeErr;
		((delegate*<nint, uint, uint*, void>)pStream->OpenProc)(pStream->contextH, cdStream.WritePermission, &err);
		if (err != 0)
		{
			return err;
		}
		byte[] picture = new byte[75];
		Encoding.ASCII.GetBytes("P5 8 8 255\n", 0, 11, picture, 0);
		byte shade = (byte)(++nShots * 16);
		for (int i = 11; i < 75; i++)
		{
			picture[i] = shade;
		}
		uint nSize = 75;
		fixed (byte* pBuf = picture)
		{
			((delegate*<nint, void*, uint*, uint*, void>)pStream->WriteProc)(pStream->contextH, pBuf, &nSize, &err);
		}
		((delegate*<nint, uint*, void>)pStream->CloseProc)(pStream->contextH, &closeErr);
		return err != 0 ? err : closeErr;
	}
}
