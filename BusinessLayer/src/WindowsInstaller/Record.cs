/*
 * Declares a dispatch-only COM interface for a Windows Installer record, exposing integer field
 * access and the field count by DISPID. View uses it for Execute parameters and Fetch results.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WindowsInstaller
{
	[ComImport]
	[Guid("000C1093-0000-0000-C000-000000000046")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[TypeIdentifier]
	public interface Record
	{
		/// <summary>
		/// Exposed to C# as an indexer named IntegerData, so reading or writing a field goes
		/// through DISPID 2.
		/// </summary>
		[IndexerName("IntegerData")]
		[DispId(2)]
		int this[[In] int Field]
		{
			[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
			[DispId(2)]
			get;
			[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
			[DispId(2)]
			set;
		}

		[DispId(0)]
		int FieldCount
		{
			[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
			[DispId(0)]
			get;
		}
	}
}
