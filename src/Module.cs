/*
 * Opens and closes a camera source and supplies the stream procs that CameraSdk.GetReleasedData
 * calls through cdStream to open, write and close the place where released data goes. A CCamera
 * holds the source handle: construct sets it to zero, connect opens it, and destruct closes it
 * only when it is nonzero. GetReleaseData sets up a file stream for each requested piece, hands it
 * to the SDK, and releases it. The memory and file procs share signatures in pairs, so either kind
 * of context fits the same cdStream slots.
 */
using System;
using System.Security;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// A zero m_hSource means no source is open, and CCameraDestruct relies on this.
/// </summary>
internal struct CCamera
{
	public uint m_hSource;
}

/// <summary>
/// Growable buffer: m_nSize counts the bytes written, m_nPos is the cursor, m_nBufSize is the
/// allocated capacity, and m_IntRef goes up on each open and down on each close.
/// </summary>
unsafe internal struct tagMemStreamData
{
	public void* m_BufData;
	public int m_IntRef;
	public uint m_nSize;
	public uint m_nPos;
	public uint m_nBufSize;
}

/// <summary>
/// The ANSI path to open and the Win32 handle, kept as an int; -1 marks a failed open or a closed
/// file.
/// </summary>
unsafe internal struct tagFilStreamData
{
	public fixed sbyte m_szFileName[260];
	public int m_hFile;
}

internal struct _OVERLAPPED
{
}

internal struct _SECURITY_ATTRIBUTES
{
}

unsafe internal partial class Module
{
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32")]
	public static extern int ReadFile(void* hFile, void* lpBuffer, uint nNumberOfBytesToRead, uint* lpNumberOfBytesRead, _OVERLAPPED* lpOverlapped);

	/// <summary>
	/// Static function pointers, so their addresses can be stored in cdStream's nint slots.
	/// </summary>
	static readonly delegate*<nint, uint, uint*, void> MemOpenProc = &_OpenMyMemStream, FilOpenProc = &_OpenMyFilStream;
	static readonly delegate*<nint, uint*, void> MemCloseProc = &_CloseMyMemStream, FilCloseProc = &_CloseMyFilStream;
	static readonly delegate*<nint, void*, uint*, uint*, void> MemReadProc = &_ReadMyMemStream, FilReadProc = &_ReadMyFilStream;
	static readonly delegate*<nint, void*, uint*, uint*, void> MemWriteProc = &_WriteMyMemStream, FilWriteProc = &_WriteMyFilStream;
	static readonly delegate*<nint, uint, int, uint*, void> MemSeekProc = &_SeekMyMemStream, FilSeekProc = &_SeekMyFilStream;
	static readonly delegate*<nint, uint*, uint> MemTellProc = &_TellMyMemStream, FilTellProc = &_TellMyFilStream;

	public static partial CCamera* CCameraConstruct(CCamera* _this)
	{
		_this->m_hSource = 0;
		return _this;
	}

	public static partial void CCameraDestruct(CCamera* _this)
	{
		// A zero handle is skipped, so destructing twice, or destructing a camera that never
		// connected, does nothing.
		if (_this->m_hSource != 0)
		{
			CameraSdk.CloseSource(_this->m_hSource);
			_this->m_hSource = 0;
		}
	}

	public static partial void CameraConnect(CCamera* pCamera)
	{
		pCamera->m_hSource = CameraSdk.OpenSource();
	}

	/// <summary>
	/// Returns 1 only when all NumData pieces succeed, and 0 at the first failure; a NumData of 0
	/// returns 1 without writing anything. The source used is the m_hSource argument.
	/// </summary>
	public static partial int GetReleaseData(CCamera* _this, uint m_hSource, uint NumData, sbyte* szSavePath)
	{
		cdStream stream;
		for (uint i = 0; i < NumData; i++)
		{
			if (CreateMyFilStream(&stream, szSavePath) == 0)
			{
				return 0;
			}
			uint err = CameraSdk.GetReleasedData(m_hSource, &stream);
			// The stream is released before err is checked, so a failed transfer still frees it.
			ReleaseMyFilStream(&stream);
			if (err != 0)
			{
				return 0;
			}
		}
		return 1;
	}

	public static unsafe void _OpenMyMemStream(nint contextH, uint permission, uint* pErr)
	{
		tagMemStreamData* p = (tagMemStreamData*)contextH;
		// Opening for write empties the stream, while opening for read keeps its contents; both
		// rewind the cursor.
		if ((permission & cdStream.WritePermission) != 0)
		{
			p->m_nSize = 0;
		}
		p->m_nPos = 0;
		p->m_IntRef++;
		*pErr = 0;
	}

	public static unsafe void _CloseMyMemStream(nint contextH, uint* pErr)
	{
		((tagMemStreamData*)contextH)->m_IntRef--;
		*pErr = 0;
	}

	public static unsafe void _ReadMyMemStream(nint contextH, void* pBuf, uint* pBufsize, uint* pErr)
	{
		tagMemStreamData* p = (tagMemStreamData*)contextH;
		// Copies no more than what lies past the cursor: with size 75, position 70 and a 10-byte
		// request, 5 bytes are copied and *pBufsize becomes 5.
		uint n = Math.Min(*pBufsize, p->m_nSize - p->m_nPos);
		Buffer.MemoryCopy((byte*)p->m_BufData + p->m_nPos, pBuf, n, n);
		p->m_nPos += n;
		*pBufsize = n;
		*pErr = 0;
	}

	public static unsafe void _WriteMyMemStream(nint contextH, void* pBuf, uint* pBufsize, uint* pErr)
	{
		tagMemStreamData* p = (tagMemStreamData*)contextH;
		uint nEnd = p->m_nPos + *pBufsize;
		// Grows the buffer to exactly the new end: with capacity 64, position 60 and a 10-byte
		// write, a 70-byte block is allocated and the old m_nSize bytes are copied into it. If
		// allocation fails, the old buffer is left untouched.
		if (nEnd > p->m_nBufSize)
		{
			void* m_BufData = @new(nEnd);
			if (m_BufData == null)
			{
				*pErr = 8; // ERROR_NOT_ENOUGH_MEMORY
				return;
			}
			Buffer.MemoryCopy(p->m_BufData, m_BufData, nEnd, p->m_nSize);
			delete(p->m_BufData);
			p->m_BufData = m_BufData;
			p->m_nBufSize = nEnd;
		}
		Buffer.MemoryCopy(pBuf, (byte*)p->m_BufData + p->m_nPos, *pBufsize, *pBufsize);
		p->m_nPos = nEnd;
		p->m_nSize = Math.Max(p->m_nSize, nEnd);
		*pErr = 0;
	}

	public static unsafe void _SeekMyMemStream(nint contextH, uint whence, int offset, uint* pErr)
	{
		tagMemStreamData* p = (tagMemStreamData*)contextH;
		// whence 1 counts from the cursor, 2 from the end, and any other value from the start.
		// Because of the long arithmetic, a negative result does not wrap. For example, size 75,
		// whence 2 and offset -5 give 70. Landing exactly on the end is allowed.
		long nPos = offset + (whence == 1 ? p->m_nPos : whence == 2 ? p->m_nSize : 0L);
		if (nPos < 0 || nPos > p->m_nSize)
		{
			*pErr = 25; // ERROR_SEEK: before the start or past the end
			return;
		}
		p->m_nPos = (uint)nPos;
		*pErr = 0;
	}

	public static unsafe uint _TellMyMemStream(nint contextH, uint* pErr)
	{
		*pErr = 0;
		return ((tagMemStreamData*)contextH)->m_nPos;
	}

	public static unsafe void _OpenMyFilStream(nint contextH, uint permission, uint* pErr)
	{
		tagFilStreamData* p = (tagFilStreamData*)contextH;
		// On failure m_hFile is -1 and *pErr holds GetLastError.
		bool bWrite = (permission & cdStream.WritePermission) != 0;
		// GENERIC_WRITE with CREATE_ALWAYS, or GENERIC_READ with OPEN_EXISTING
		p->m_hFile = (int)CreateFileA(p->m_szFileName, bWrite ? 0x40000000u : 0x80000000u, 0, null, bWrite ? 2u : 3u, 0x80, null);
		*pErr = p->m_hFile != -1 ? 0 : GetLastError();
	}

	public static unsafe void _CloseMyFilStream(nint contextH, uint* pErr)
	{
		tagFilStreamData* p = (tagFilStreamData*)contextH;
		*pErr = CloseHandle((void*)p->m_hFile) != 0 ? 0 : GetLastError();
		// The handle is reset to -1 whatever CloseHandle returns.
		p->m_hFile = -1;
	}

	/// <summary>
	/// whence is passed unchanged as the SetFilePointer move method; 0xFFFFFFFF is the value
	/// treated as failure.
	/// </summary>
	public static unsafe void _SeekMyFilStream(nint contextH, uint whence, int offset, uint* pErr)
	{
		void* hFile = (void*)((tagFilStreamData*)contextH)->m_hFile;
		*pErr = SetFilePointer(hFile, offset, null, whence) != 0xFFFFFFFF ? 0 : GetLastError();
	}

	public static unsafe uint _TellMyFilStream(nint contextH, uint* pErr)
	{
		// Moving by zero from the current position reports the cursor.
		uint nPos = SetFilePointer((void*)((tagFilStreamData*)contextH)->m_hFile, 0, null, 1);
		*pErr = nPos != 0xFFFFFFFF ? 0 : GetLastError();
		return nPos;
	}
}
