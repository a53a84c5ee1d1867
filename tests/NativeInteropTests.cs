/*
 * Tests the interop helpers: copying a string into a native buffer, and the text
 * NestedModuleException builds with and without its inner exceptions.
 */
using System;
using NativeInterop;
using Xunit;

public class NativeInteropTests
{
	[Fact]
	public unsafe void CopyToNativeBufferCopiesIntoTheBuffersOwnMemory()
	{
		// One buffer is reused for all three calls, so later asserts cover replacing earlier
		// contents; null must fail and leave Data unset.
		NativeInterop.std.NativeStringBuffer buffer = default;
		Assert.False(StringMarshaler.CopyToNativeBuffer(null, &buffer));
		Assert.True(buffer.Data == null);
		Assert.True(StringMarshaler.CopyToNativeBuffer("", &buffer));
		Assert.Equal(0u, buffer.Length);
		Assert.Equal(0, buffer.Data[0]);
		Assert.True(StringMarshaler.CopyToNativeBuffer("abc", &buffer));
		Assert.Equal(3u, buffer.Length);
		Assert.Equal(new byte[] { 97, 98, 99, 0 }, new ReadOnlySpan<byte>(buffer.Data, 4).ToArray());
	}

	[Fact]
	public void NestedModuleExceptionFormatsBothExceptions()
	{
		string both = new NestedModuleException("load failed", new InvalidOperationException("primary"), new ArgumentException("nested")).ToString();
		Assert.Contains("load failed", both);
		Assert.Contains("--- Start of primary exception ---\nSystem.InvalidOperationException: primary\n", both);
		Assert.Contains("--- Start of nested exception ---\nSystem.ArgumentException: nested\n", both);
		// With both inner exceptions null, each section still prints, empty between its markers.
		string neither = new NestedModuleException("load failed", null, null).ToString();
		Assert.Contains("--- Start of primary exception ---\n\n--- End of primary exception ---", neither);
		Assert.Contains("--- Start of nested exception ---\n\n--- End of nested exception ---", neither);
	}
}
