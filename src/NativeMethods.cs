using System;
using System.Runtime.InteropServices;

namespace NativeInterop
{
	internal enum MachineNumberKind
	{
		Type1 = 1,
		Type2,
		Type3
	}
	// The native error record: major, minor and system numbers, in that order.
	internal struct NativeErrorInfo
	{
		public int Major;
		public int Minor;
		public int System;
	}
	namespace std
	{
		internal unsafe struct NativeStringBuffer
		{
			public byte* Data;
			public uint Length;
		}
	}
	internal static unsafe class NativeMethods
	{
		static NativeMethods()
		{
			// .NET runs no finalizers at process exit, so the native library is unloaded here too.
			SynchronizedHandlerStack.Instance.RegisterHandler(NativeMethods.OnExit);
		}
		private static void OnExit(object sender, EventArgs e)
		{
			NativeMethods.tllUnload();
		}
		[DllImport("tll")]
		internal static extern void tllUnload();
		[DllImport("tll")]
		internal static extern sbyte* tllGetUniqueMachineNumber(MachineNumberKind kind);
		[DllImport("tll")]
		internal static extern NativeErrorInfo* tllGetLastError();
		[DllImport("tll")]
		internal static extern sbyte* tllGetLastErrorString();
		[DllImport("tll")]
		internal static extern sbyte* tllGetErrorDescription(NativeErrorInfo* error);
		internal static void AssignToBuffer(std.NativeStringBuffer* buffer, sbyte* value, uint length)
		{
			// The buffer gets its own zero-terminated copy; the caller frees value afterwards.
			byte* data = (byte*)Marshal.AllocHGlobal((int)length + 1);
			Buffer.MemoryCopy(value, data, length, length);
			data[length] = 0;
			if (buffer->Data != null)
			{
				Marshal.FreeHGlobal((IntPtr)buffer->Data);
			}
			buffer->Data = data;
			buffer->Length = length;
		}
	}
}
