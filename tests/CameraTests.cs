/*
 * Runs the Camera wrapper against the SDK. Save asks for one piece at a path, and checks that the
 * result code agrees with whether the file exists. The tests cover a started camera writing the
 * 75-byte PGM, an unstarted camera failing to save, and saves succeeding again after a wrong
 * handle or a missing folder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using AlneNo;
using Xunit;

public unsafe class CameraTests
{
	static bool Save(Camera camera, uint hSource, string path)
	{
		IntPtr szSavePath = Marshal.StringToHGlobalAnsi(path);
		int saved = camera.GetReleaseData(hSource, 1, (sbyte*)szSavePath);
		Marshal.FreeHGlobal(szSavePath);
		// Fails the test on a 1 with no file, or on a file left behind by a failed save.
		Assert.Equal(File.Exists(path), saved == 1);
		return File.Exists(path);
	}

	static string NewPath() => Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pgm");

	[Fact]
	public void StartedCameraSavesItsPicture()
	{
		string path = NewPath();
		var camera = new Camera();
		camera.Start();
		Assert.True(Save(camera, 1, path));
		camera.Dispose();
		byte[] picture = File.ReadAllBytes(path);
		Assert.Equal(75, picture.Length);
		Assert.Equal("P5 8 8 255\n", System.Text.Encoding.ASCII.GetString(picture, 0, 11));
	}

	[Fact]
	public void DisposeClosesTheSourceSoACameraNotStartedCannotSave()
	{
		var started = new Camera();
		started.Start();
		started.Dispose();
		started.Dispose();
		var notStarted = new Camera();
		// Handle 1 is no longer open once the other camera is disposed.
		Assert.False(Save(notStarted, 1, NewPath()));
		notStarted.Dispose();
	}

	[Fact]
	public void WrongHandleOrMissingFolderSavesNothingAndTheNextSaveWorks()
	{
		var camera = new Camera();
		camera.Start();
		Assert.False(Save(camera, 2, NewPath()));
		Assert.False(Save(camera, 1, Path.Combine(NewPath(), "missing.pgm")));
		Assert.True(Save(camera, 1, NewPath()));
		camera.Dispose();
	}
}
