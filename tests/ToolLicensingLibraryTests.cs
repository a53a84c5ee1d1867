/*
 * Tests the wrapper around the native library, whose last error all instances share: machine
 * numbers agree between instances, types outside 1 to 3 give null, success clears the last error,
 * and finalizing a dropped instance shows in the last error depending on whether another instance
 * is still alive.
 */
using System;
using System.Runtime.CompilerServices;
using Torlalor.ToolLicensing.Tll;
using Xunit;

// Every test that calls the native library stays in this class, so that they run one after another.
public class ToolLicensingLibraryTests
{
	/// <summary>
	/// NoInlining keeps the instance's only reference inside this frame, so it is unreachable once
	/// the method returns and the collection in FinalizeDropped can finalize it.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private static void UseAndDrop()
	{
		new ToolLicensingLibrary().GetUniqueMachineNumber(1);
	}

	private static void FinalizeDropped()
	{
		UseAndDrop();
		GC.Collect();
		GC.WaitForPendingFinalizers();
	}

	[Fact]
	public void MachineNumbersAreGivenAgainByAnotherInstance()
	{
		ToolLicensingLibrary first = new ToolLicensingLibrary();
		ToolLicensingLibrary second = new ToolLicensingLibrary();
		for (int type = 1; type <= 3; type++)
		{
			string number = first.GetUniqueMachineNumber(type);
			Assert.False(string.IsNullOrEmpty(number));
			Assert.Equal(number, second.GetUniqueMachineNumber(type));
		}
		// KeepAlive stops the instances from being finalized before every call has run.
		GC.KeepAlive(first);
		GC.KeepAlive(second);
	}

	[Fact]
	public void UnknownTypeGivesNull()
	{
		ToolLicensingLibrary library = new ToolLicensingLibrary();
		Assert.Null(library.GetUniqueMachineNumber(0));
		Assert.Null(library.GetUniqueMachineNumber(4));
	}

	[Fact]
	public void SuccessfulCallLeavesNoLastError()
	{
		ToolLicensingLibrary library = new ToolLicensingLibrary();
		library.GetUniqueMachineNumber(3);
		Assert.Null(library.GetLastError());
		Assert.Null(library.GetLastErrorDescription());
		GC.KeepAlive(library);
	}

	[Fact]
	public void FinalizingTheLastInstanceUnloads()
	{
		FinalizeDropped();
		// The new instance is expected to report SegmentNotInitialized until its first call
		// succeeds.
		ToolLicensingLibrary library = new ToolLicensingLibrary();
		Assert.Equal((uint)ToolLicensingLibrary.ErrorCode.SegmentNotInitialized, library.GetLastError().MajorErrorNo);
		Assert.Equal("SegmentNotInitialized 6.0.0", library.GetLastErrorString());
		Assert.Contains("not initialized", library.GetLastErrorDescription());
		library.GetUniqueMachineNumber(1);
		Assert.Null(library.GetLastError());
		GC.KeepAlive(library);
	}

	[Fact]
	public void FinalizingAnotherInstanceKeepsTheLibraryLoaded()
	{
		ToolLicensingLibrary library = new ToolLicensingLibrary();
		library.GetUniqueMachineNumber(1);
		FinalizeDropped();
		Assert.Null(library.GetLastError());
		GC.KeepAlive(library);
	}
}
