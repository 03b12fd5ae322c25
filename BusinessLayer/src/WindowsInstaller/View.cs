/*
 * Declares the dispatch COM interface of a Windows Installer view. Execute runs its query with an
 * optional parameter Record, Fetch returns a Record, and Close ends the view.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WindowsInstaller
{
	[ComImport]
	[Guid("000C109C-0000-0000-C000-000000000046")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[TypeIdentifier]
	public interface View
	{
		/// <summary>
		/// Params defaults to null, so the query can run without a parameter record.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(1)]
		void Execute([In][MarshalAs(UnmanagedType.Interface)] Record Params = null);

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(2)]
		[return: MarshalAs(UnmanagedType.Interface)]
		Record Fetch();

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(4)]
		void Close();
	}
}
