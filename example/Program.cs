// The library's example: connects to the camera, saves the two pieces it released to the path given, and
// says what was saved.
using System;
using System.IO;
using System.Runtime.InteropServices;

unsafe class Program
{
	static void Main(string[] args)
	{
		var camera = new AlneNo.Camera();
		camera.Start();
		IntPtr szSavePath = Marshal.StringToHGlobalAnsi(args[0]);
		int saved = camera.GetReleaseData(1, 2, (sbyte*)szSavePath);
		Marshal.FreeHGlobal(szSavePath);
		camera.Dispose();
		Console.WriteLine(saved == 1 ? $"saved {new FileInfo(args[0]).Length} bytes to {args[0]}" : "saving failed");
	}
}
