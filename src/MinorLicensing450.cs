/*
 * Wraps a native licensing library for managed callers. ToolLicensingLibrary counts its live
 * instances in a static counter, reads machine numbers and last-error records through native
 * calls, and unloads the native library once finalization brings the counter to zero. Error
 * carries the three native error numbers as unsigned values, and ActivationInfo and AuthData only
 * hold data. StringMarshaler copies managed strings into native buffers as ANSI bytes. The two
 * exception types describe module load failures, and SynchronizedHandlerStack is one shared stack
 * whose handlers all run when the domain unloads or the process exits.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Permissions;
using System.Collections;
using System.Threading;
using NativeInterop;

public class Error
{
	public uint MajorErrorNo;
	public uint MinorErrorNo;
	public uint SysErrorNo;
	internal Error(uint major, uint minor, uint system) 
	{
		MajorErrorNo = major;
		MinorErrorNo = minor;
		SysErrorNo = system;
	}
}

namespace Torlalor.ToolLicensing.Tll
{
	public class ToolLicensingLibrary 
	{
		/// <summary>
		/// Shared by every instance: the constructor increments it and finalization decrements it,
		/// so the native library stays loaded while any counted instance remains unfinalized.
		/// </summary>
		private static int _count=0;
		public enum ErrorCode
		{
			UnknownFailure,
			FulfillmentNotFound,
			FileOpenError,
			FileReadError,
			FileWriteError,
			ResourceAllocationError,
			SegmentNotInitialized,
			InvalidFile
		};
		public enum ReasonCode
		{
			New,
			Rehost,
			Upgrade,
			Upsell,
			Renew,
			Reinstall
		};
		public enum TrustFlag
		{
			BrokenTime = 3,
			FullTrusted = 7,
			BrokenUnknown = 255
		};
		public ToolLicensingLibrary()
		{
			_count++;
		}
		~ToolLicensingLibrary()
		{
			this.Dispose(false);
		}
		private void Dispose()
		{
			// The decrement happens before the test. With two instances, the first finalization
			// leaves 1, and the second reaches 0 and unloads. Resetting to zero stops a negative
			// count from carrying over to later instances.
			if (--_count <= 0)
			{
				NativeMethods.tllUnload();
				_count = 0;
			}
		}
		public unsafe string GetUniqueMachineNumber(int type)
		{
			// Only 1, 2 and 3 map to a native machine-number kind; any other value returns null
			// without calling native code.
			switch (type)
			{
				case 1:
					return new string(NativeMethods.tllGetUniqueMachineNumber(MachineNumberKind.Type1));
				case 2:
					return new string(NativeMethods.tllGetUniqueMachineNumber(MachineNumberKind.Type2));
				case 3:
					return new string(NativeMethods.tllGetUniqueMachineNumber(MachineNumberKind.Type3));
				default:
					return null;
			}
		}
		public unsafe Error GetLastError()
		{
			NativeErrorInfo* lastError = NativeMethods.tllGetLastError();
			if (lastError != null)
			{
				// The native record holds major, minor and system as 32-bit integers, and each is
				// reinterpreted as unsigned.
				return new Error((uint)lastError->Major, (uint)lastError->Minor, (uint)lastError->System);
			}
			// Null means the native side reported no error record.
			return null;
		}
		public unsafe string GetLastErrorString()
		{
			return new string(NativeMethods.tllGetLastErrorString());
		}
		public unsafe string GetLastErrorDescription()
		{
			NativeErrorInfo* lastError = NativeMethods.tllGetLastError();
			string text = null;
			if (lastError != null)
			{
				// The description comes from the same record pointer fetched above, so it matches
				// the error current at this call.
				text = new string(NativeMethods.tllGetErrorDescription(lastError));
			}
			return text;
		}
		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose(bool disposing)
		{
			// Only the finalizer path, which passes false, releases this instance's share of the
			// native library; passing true does nothing here.
			if (!disposing)
			{
				this.Dispose();
			}
		}
	}
}
namespace NativeInterop
{
	internal class StringMarshaler
	{
		[return: MarshalAs(UnmanagedType.I1)]
		internal static bool IsNonZero(uint value)
		{
			return 0u != value;
		}
		[return: MarshalAs(UnmanagedType.I1)]
		internal unsafe static bool CopyToNativeBuffer(string value, std.NativeStringBuffer* buffer)
		{
			bool result;
			// A null string copies nothing and returns false. An empty string still allocates,
			// passes length 0 and returns true.
			if (value == null)
			{
				result = false;
			}
			else
			{
				IntPtr ansi = Marshal.StringToHGlobalAnsi(value);
				sbyte* start = (sbyte*)ansi;
				sbyte* end = start;
				// Scans to the terminating zero byte to find the length. For "abc", end stops 3
				// bytes past start, so 3 is passed and the terminator is excluded.
				while (*end != 0)
				{
					end++;
				}
				NativeMethods.AssignToBuffer(buffer, start, (uint)(end - start));
				// The temporary ANSI allocation is released as soon as AssignToBuffer returns.
				Marshal.FreeHGlobal(ansi);
				result = true;
			}
			return result;
		}
	}
}

public class ActivationInfo
{ 
	public string EntitlementId;
	public string FulfillmentId;
	public uint TrustFlag;
	public ValueType ExpirationDate;
	public string SuiteId;
	public string FeatureLine;
	public bool IsDisabled;
}

public class AuthData
{
	public ValueType StartDate;
	public ValueType IssueDate;
	public ValueType ExpirationDate;
	public string VendorString;
	public string SerialNumber;
	public string Issuer;
	public string Notice;
}

namespace NativeInterop
{
	[Serializable]
	internal class ModuleLoadException : Exception
	{
		public const string NestedExceptionNotice = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";
		protected ModuleLoadException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
		public ModuleLoadException(string message, Exception innerException) : base(message, innerException)
		{
		}
		public ModuleLoadException(string message) : base(message)
		{
		}
	}
	[Serializable]
	internal class NestedModuleException : ModuleLoadException
	{
		private const string MessageFormat = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
		private Exception nestedException;
		protected NestedModuleException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			// Reads the same "NestedException" key that GetObjectData writes, so the two names
			// must stay identical.
			NestedException = (Exception)info.GetValue("NestedException", typeof(Exception));
		}
		public NestedModuleException(string message, Exception innerException, Exception nested) : base(message, innerException)
		{
			NestedException = nested;
		}
		public Exception NestedException
		{
			get
			{
				return nestedException;
			}
			set
			{
				nestedException = value;
			}
		}
		public override string ToString()
		{
			// A missing inner or nested exception renders as an empty section instead of breaking
			// the format.
			string primary = InnerException?.ToString() ?? string.Empty;
			string nested = NestedException?.ToString() ?? string.Empty;
			return string.Format(MessageFormat, GetType(), Message ?? string.Empty, primary, nested);
		}
		[SecurityCritical]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("NestedException", NestedException, typeof(Exception));
		}
	}
	internal class SynchronizedHandlerStack : Stack
	{
		private static object syncRoot = new object();
		internal static SynchronizedHandlerStack Instance = new SynchronizedHandlerStack();
		[SecuritySafeCritical]
		internal void RegisterHandler(EventHandler handler)
		{
			bool lockTaken = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				Monitor.Enter(syncRoot, ref lockTaken);
				// Prepares the handler ahead of time so it can run inside the constrained unload
				// path.
				RuntimeHelpers.PrepareDelegate(handler);
				base.Push(handler);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(syncRoot);
				}
			}
		}
		[SecuritySafeCritical]
		private SynchronizedHandlerStack()
		{
			// Runs once, when the static Instance is built; one handler serves both domain unload
			// and process exit.
			EventHandler value = this.OnDomainUnload;
			AppDomain.CurrentDomain.DomainUnload += value;
			AppDomain.CurrentDomain.ProcessExit += value;
		}
		[PrePrepareMethod,SecurityCritical]
		private void OnDomainUnload(object sender, EventArgs e)
		{
			bool lockTaken = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				Monitor.Enter(syncRoot, ref lockTaken);
				// A Stack enumerates from the most recent push, so handlers run in reverse order
				// of registration. Holding syncRoot blocks new registrations until all handlers
				// have run.
				foreach (EventHandler eventHandler in this)
				{
					eventHandler(sender, e);
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(syncRoot);
				}
			}
		}
	}

}
