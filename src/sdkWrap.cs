/*
 * Wraps native camera functions together with C runtime and Win32 calls, and builds stream
 * descriptors for memory and files that hold a context pointer in slot 0 and callback pointers in
 * slots 1 to 6. A managed Camera class owns one natively allocated camera object. The constructor
 * gets memory with malloc and builds the object in place, Start and GetReleaseData pass that
 * pointer on to native code, and Dispose destroys the object and frees the memory.
 */
using System;
using System.Security;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

unsafe internal partial class Module
{
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	[SpecialName]
	public static partial CCamera* CCameraConstruct(CCamera* _this);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	public static partial void CCameraDestruct(CCamera* _this);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	public static partial void CameraConnect(CCamera* pCamera);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	public static extern uint CameraRequest(CCamera* _this, uint nParam1, uint nParam2, uint nParam3);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	public static extern uint GetCameraError(CCamera* _this);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	public static partial int GetReleaseData(CCamera* _this, uint m_hSource, uint NumData, sbyte* szSavePath);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt", EntryPoint = "free")]
	public static extern void delete(void* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt", EntryPoint = "malloc")]
	public static extern void* @new(uint n);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32")]
	public static extern int CloseHandle(void* hObject);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32")]
	public static extern int WriteFile(void* hFile, void* lpBuffer, uint nNumberOfBytesToWrite, uint* lpNumberOfBytesWritten, _OVERLAPPED* lpOverlapped);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32")]
	public static extern void* CreateFileA(sbyte* lpFileName, uint dwDesiredAccess, uint dwShareMode, _SECURITY_ATTRIBUTES* lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, void* hTemplateFile);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32")]
	public static extern uint GetLastError();

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32")]
	public static extern uint SetFilePointer(void* hFile, int lDistanceToMove, int* lpDistanceToMoveHigh, uint dwMoveMethod);

	/// <summary>
	/// Returns 1 on success and 0 if either allocation fails. On success, descriptor slot 1 holds
	/// open, slot 2 close, slot 3 read, slot 4 write, slot 5 seek and slot 6 tell.
	/// </summary>
	public static unsafe int CreateMyMemStream(cdStream* pStream, uint dwSize)
	{
		tagMemStreamData* p = (tagMemStreamData*)@new(20u);
		if (p == null)
		{
			return 0;
		}
		if (dwSize != 0)
		{
			// A zero size leaves the buffer null so the stream starts empty; the record from the
			// line above is freed when this allocation fails.
			void* m_BufData = @new(dwSize);
			p->m_BufData = m_BufData;
			if (m_BufData == null)
			{
				delete(p);
				return 0;
			}
		}
		else
		{
			p->m_BufData = null;
		}
		// Size and position start at zero while m_nBufSize holds the capacity, so a dwSize of 4096
		// gives an empty stream with 4096 bytes of room.
		p->m_IntRef = 0;
		p->m_nSize = 0;
		p->m_nPos = 0;
		p->m_nBufSize = dwSize;
		*(int*)pStream = (int)p;
		int* pFuncs = (int*)pStream;
		pFuncs[2] = (int)MemCloseProc;
		pFuncs[1] = (int)MemOpenProc;
		pFuncs[3] = (int)MemReadProc;
		pFuncs[5] = (int)MemSeekProc;
		pFuncs[6] = (int)MemTellProc;
		pFuncs[4] = (int)MemWriteProc;
		return 1;
	}

	/// <summary>
	/// Frees the buffer and then the record, and zeroes the context slot and every callback slot.
	/// On a descriptor that was already released the context is null, so only the slots are zeroed
	/// again.
	/// </summary>
	public static unsafe void ReleaseMyMemStream(cdStream* pStream)
	{
		tagMemStreamData* pMemStreamData = *(tagMemStreamData**)pStream;
		if (pMemStreamData != null)
		{
			void* m_BufData = pMemStreamData->m_BufData;
			if (m_BufData != null)
			{
				delete(m_BufData);
				pMemStreamData->m_BufData = null;
			}
			delete(pMemStreamData);
			*(int*)pStream = 0;
		}
		int* pFuncs = (int*)pStream;
		pFuncs[2] = 0;
		pFuncs[1] = 0;
		pFuncs[3] = 0;
		pFuncs[5] = 0;
		pFuncs[6] = 0;
		pFuncs[4] = 0;
	}

	/// <summary>
	/// Reports m_nSize, the count of bytes held, not the capacity, and returns 0 when the
	/// descriptor has no record.
	/// </summary>
	public static unsafe uint GetMyMemStreamSize(cdStream* pStream)
	{
		uint nSize = 0;
		tagMemStreamData* pMemStreamData = *(tagMemStreamData**)pStream;
		if (pMemStreamData != null)
		{
			nSize = (uint)pMemStreamData->m_nSize;
		}
		return nSize;
	}

	public static unsafe int CreateMyFilStream(cdStream* pStream, sbyte* szFileName)
	{
		sbyte* src;
		// Returns 0 only when this allocation fails; otherwise the file name goes at the start of
		// the record.
		tagFilStreamData* p = (tagFilStreamData*)@new(264u);
		if (p == null)
		{
			return 0;
		}
		// A handle of -1 marks the record as having no open file until the open callback runs.
		p->m_hFile = -1;
		src = szFileName;
		sbyte* dst = (sbyte*)p;
		sbyte c;
		int nCopied = 0;
		do
		{
			c = *src;
			// At index 259 a terminator is forced, which cuts a longer name to 259 characters and
			// ends the loop. A shorter name stops after its own terminator is copied.
			if (nCopied == 259)
			{
				c = 0;
			}
			*dst = c;
			dst++;
			src++;
			nCopied++;
		}
		while (c != 0);
		*(nint*)pStream = (nint)p;
		nint* pFuncs = (nint*)pStream;
		pFuncs[2] = (nint)FilCloseProc;
		pFuncs[1] = (nint)FilOpenProc;
		pFuncs[3] = (nint)FilReadProc;
		pFuncs[5] = (nint)FilSeekProc;
		pFuncs[6] = (nint)FilTellProc;
		pFuncs[4] = (nint)FilWriteProc;
		return 1;
	}

	/// <summary>
	/// Frees the record and clears the context slot and all six callback slots.
	/// </summary>
	public static unsafe void ReleaseMyFilStream(cdStream* pStream)
	{
		tagFilStreamData* pFilStreamData = *(tagFilStreamData**)pStream;
		if (pFilStreamData != null)
		{
			delete(pFilStreamData);
			*(nint*)pStream = 0;
		}
		nint* pFuncs = (nint*)pStream;
		pFuncs[2] = 0;
		pFuncs[1] = 0;
		pFuncs[3] = 0;
		pFuncs[5] = 0;
		pFuncs[6] = 0;
		pFuncs[4] = 0;
	}

	/// <summary>
	/// contextH is the file record. On input *pBufsize is the requested byte count and on output it
	/// is the count actually read. *pErr is 0 on success, otherwise the GetLastError code.
	/// </summary>
	public static unsafe void _ReadMyFilStream(nint contextH, void* pBuf, uint* pBufsize, uint* pErr)
	{
		void* hFile = (void*)((tagFilStreamData*)contextH)->m_hFile;
		*pErr = ReadFile(hFile, pBuf, *pBufsize, pBufsize, null) != 0 ? 0 : GetLastError();
	}

	/// <summary>
	/// Follows the read helper's contract: *pBufsize goes in as the byte count to write and comes
	/// back as the count written.
	/// </summary>
	public static unsafe void _WriteMyFilStream(nint contextH, void* pBuf, uint* pBufsize, uint* pErr)
	{
		void* hFile = (void*)((tagFilStreamData*)contextH)->m_hFile;
		*pErr = WriteFile(hFile, pBuf, *pBufsize, pBufsize, null) != 0 ? 0 : GetLastError();
	}

	/// <summary>
	/// Runs the destructor and frees the memory only when the low bit of n is set. It returns _this
	/// in both cases.
	/// </summary>
	public static unsafe void* CCameraDeletingDestructor(CCamera* _this, uint n)
	{
		Module.CCameraDestruct(_this);
		if ((n & 1) != 0)
		{
			Module.delete(_this);
		}
		return (void*)_this;
	}
}

namespace AlneNo
{
	public class Camera : System.IDisposable
	{
		private unsafe CCamera* m_camera;

		// ctor
		public unsafe Camera()
		{
			// If malloc returns null, m_camera ends up null without any exception, and later calls
			// then pass null to native code.
			CCamera* pMemory = (CCamera*)Module.@new(280u);
			bool bConstructed = false;
			CCamera* pCamera;
			try
			{
				if (pMemory != null)
				{
					pCamera = Module.CCameraConstruct(pMemory);
					bConstructed = true;
				}
				else
				{
					pCamera = null;
					bConstructed = true;
				}
			}
			finally
			{
				// bConstructed stays false only when CCameraConstruct throws, and in that case the
				// raw block is freed here.
				if (!bConstructed)
				{
					Module.delete(pMemory);
				}
			}
			this.m_camera = pCamera;
		}

		// IDisposable.Dispose
		public unsafe virtual void Dispose()
		{
			CCamera* pCam = this.m_camera;
			if (pCam != null)
			{
				Module.CCameraDestruct(pCam);
				Module.delete(pCam);
			}
			// Nulling the field makes a second Dispose do nothing.
			this.m_camera = null;
		}

		public unsafe void Start()
		{
			// Needs the live object created by the constructor, so Start must not be called after
			// Dispose.
			Module.CameraConnect(this.m_camera);
		}

		public unsafe int GetReleaseData(uint m_hSource, uint NumData, sbyte* szSavePath)
		{
			// Passes the arguments straight to native code together with the owned camera pointer.
			return Module.GetReleaseData(this.m_camera, m_hSource, NumData, szSavePath);
		}

		public void __dtor()
		{
			// Only suppresses finalization; releasing the native object is left to Dispose.
			System.GC.SuppressFinalize(this);
		}
	}
}
